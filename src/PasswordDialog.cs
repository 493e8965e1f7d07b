/*
 * Shows a modal dialog that asks for a new password twice. It exposes the password through
 * Password only when both entries match and are not blank. OK validation keeps the dialog open
 * with a warning on failure. On success it sets DialogResult, which closes the form when shown
 * with ShowDialog, and callers read Password afterwards. PasswordTxt builds each input as a
 * bordered panel holding a borderless masked TextBox and an eye button that toggles masking.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using CERTENROLLLib;

internal class PasswordDialog : Form
{
    /// <summary>
    /// This stays null unless OK passes validation, so callers should check DialogResult first.
    /// </summary>
    public string Password { get; private set; }
    private TextBox txtPass, txtConfirm;

    public PasswordDialog()
    {
        this.Text = "Crear contraseña";
        this.ClientSize = new Size(520, 300);
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.StartPosition = FormStartPosition.CenterScreen;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.TopMost = true;
        Font = new Font("Segoe UI", 10);

        Label lblMain = new Label { Text = "Debe crear una contraseña para proteger el archivo.", Left = 30, Top = 34, Width = 460, Font = new Font("Segoe UI", 11, FontStyle.Bold) };
        Label lblNew = new Label { Text = "Contraseña nueva:", Left = 30, Top = 80, Width = 200 };
        Panel pnlNew = PasswordTxt(out txtPass, 30, 105);
        Label lblConfirm = new Label { Text = "Confirmar contraseña:", Left = 30, Top = 150, Width = 200 };
        Panel pnlConfirm = PasswordTxt(out txtConfirm, 30, 175);

        var btnOk = new Button { Text = "Aceptar", Width = 102, Height = 37, Left = 278, Top = 236, BackColor = Color.FromArgb(0, 120, 215), ForeColor = Color.White };
        btnOk.FlatStyle = FlatStyle.Flat;
        btnOk.FlatAppearance.BorderSize = 0;

        var btnCancel = new Button { Text = "Cancelar", Width = 100, Height = 35, Left = 390, Top = 237, BackColor = Color.LightGray, ForeColor = Color.Black };
        btnCancel.FlatStyle = FlatStyle.Flat;
        btnCancel.FlatAppearance.BorderSize = 0;

        btnOk.Click += (s,e) =>
        {
            // Whitespace-only input counts as empty. A non-blank password is stored exactly as
            // typed, including any surrounding spaces.
            if (string.IsNullOrWhiteSpace(txtPass.Text))
            {
                MessageBox.Show("Debe ingresar una contraseña.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (txtPass.Text != txtConfirm.Text)
            {
                MessageBox.Show("Las contraseñas no coinciden.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            this.Password = txtPass.Text;
            this.DialogResult = DialogResult.OK;
        };
        btnCancel.Click += (s,e) => this.DialogResult = DialogResult.Cancel;

        Controls.AddRange(new Control[]{lblMain, lblNew, pnlNew, lblConfirm, pnlConfirm, btnOk, btnCancel});
        // Enter runs the same validating OK handler, and Escape cancels.
        this.AcceptButton = btnOk;
        this.CancelButton = btnCancel;
    }

    /// <summary>
    /// The TextBox is returned through out so the constructor keeps a reference for validation,
    /// while the panel is what gets added to the form.
    /// </summary>
    private Panel PasswordTxt(out TextBox tb, int left, int top)
    {
        Panel pnl = new Panel { 
            Left = left, 
            Top = top, 
            Width = 460, 
            Height = 35,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White
        };

        // The TextBox has no border of its own; the panel's FixedSingle border frames both it and
        // the eye button as one field.
        tb = new TextBox {
            Left = 5,
            Top = 4,
            Width = 415,
            BorderStyle = BorderStyle.None,  
            UseSystemPasswordChar = true,
            Font = new Font("Segoe UI", 11)
        };

        Button btnEye = new Button {
            Text = "👁",
            Width = 35,
            Height = 33,
            Left = 423,
            Top = 0,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            BackColor = Color.White,
            TabStop = false
        };

        btnEye.FlatAppearance.BorderSize = 0;
        // C# lambdas cannot capture an out parameter, so the handler uses this local copy instead.
        var tempTb = tb;

        btnEye.Click += (s, e) => {
            tempTb.UseSystemPasswordChar = !tempTb.UseSystemPasswordChar;
            // Focus returns to the text box so typing can continue after the mask is toggled.
            tempTb.Focus();
        };

        pnl.Controls.Add(tb);
        pnl.Controls.Add(btnEye);
        return pnl;
    }
}
