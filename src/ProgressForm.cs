/*
 * Displays a non-closable-by-layout status window with a message label and an indeterminate
 * marquee bar. It shows that work is in progress without reporting any amount done. The text can
 * be replaced while the window is open through ActualizarMensaje.
 */
using System.Drawing;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows.Forms;
using System.Web;
using System.Text.Json.Serialization; 

public class ProgressForm : Form
{
    private Label lblMensaje;

    public ProgressForm(string mensajeInicial)
    {
        this.Text = "Servicio Postal Ejemplo - GeneRA";
        this.Size = new Size(450, 160);
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.StartPosition = FormStartPosition.CenterScreen;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.TopMost = false; 

        lblMensaje = new Label
        {
            Text = mensajeInicial,
            Location = new Point(30, 25),
            Size = new Size(380, 40),
            Font = new Font("Segoe UI", 9, FontStyle.Regular)
        };

        // Marquee style animates continuously, so no Value or Maximum is ever set.
        var progressBar = new ProgressBar
        {
            Location = new Point(30, 70),
            Size = new Size(375, 23),
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30
        };

        this.Controls.Add(lblMensaje);
        this.Controls.Add(progressBar);
    }

    /// <summary>
    /// This sets the label directly, so it must be called on the form's UI thread.
    /// </summary>
    public void ActualizarMensaje(string nuevoMensaje)
    {
        if (lblMensaje != null) lblMensaje.Text = nuevoMensaje;
    }
}
