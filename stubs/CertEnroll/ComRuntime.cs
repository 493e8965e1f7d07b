// Sustitutos del entorno COM y del shell de Windows, en el espacio de nombres global para que las
// líneas de src/ se ejecuten sin cambios fuera de Windows: Type.GetTypeFromCLSID da la clase
// sustituta que lleva ese CLSID, Marshal.ReleaseComObject solo libera objetos COM reales y
// Process.Start abre la URL con xdg-open.
using System;
using System.Diagnostics;
using System.Linq;

internal static class Type
{
    public static System.Type GetTypeFromCLSID(Guid clsid) =>
        typeof(Type).Assembly.GetTypes().First(t => t.IsClass && t.GUID == clsid);
}

internal static class Marshal
{
    public static int ReleaseComObject(object o) =>
        System.Runtime.InteropServices.Marshal.IsComObject(o) ? System.Runtime.InteropServices.Marshal.ReleaseComObject(o) : 0;
}

internal static class Process
{
    public static System.Diagnostics.Process Start(ProcessStartInfo startInfo) =>
        System.Diagnostics.Process.Start(new ProcessStartInfo("xdg-open", "\"" + startInfo.FileName + "\"") { UseShellExecute = false });

    public static System.Diagnostics.Process GetCurrentProcess() => System.Diagnostics.Process.GetCurrentProcess();
}
