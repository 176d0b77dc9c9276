/*
 * Builds two modal dialogs on the main form. The first checks a contact name and access code,
 * saves the contact through the account client and replaces the contact list with the one the
 * server returns. The second shows the version, the runtime and OS, and an author link. Both put
 * their controls in one vertical layout made by shared helpers and block in ShowDialog until
 * closed. `using` then disposes each dialog, which is why the async save handler checks IsDisposed
 * after its await.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Security;
using System.Text.Json;

namespace EndpointPilot;

public partial class Form1 : Form
{
    /// <summary>
    /// Checks run in this order: empty name, trimmed name over 64 characters, code rejected by
    /// RelayEndpoint.TryCreate, code already among _contacts. Each failure shows a warning, focuses
    /// the box at fault and returns, so the dialog stays open for correction.
    /// </summary>
    private void ShowAddContactDialog()
    {
        using var dialog = new Form
        {
            Text = Loc.T("Adicionar contacto | EndpointPilot"), FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen, MaximizeBox = false, MinimizeBox = false,
            BackColor = Color.White, Font = Font, ClientSize = new Size(440, 420),
            Padding = new Padding(28, 24, 28, 24)
        };
        FitDialogToContent(dialog);
        var layout = CreateVerticalContent();
        layout.Dock = DockStyle.Fill;
        layout.Controls.Add(CreateLabel(Loc.T("Adicionar contacto"), 20f, Ink, true));
        var introLabel = CreateLabel(
            Loc.T("Guarde o nome e o código de acesso do contacto."),
            10f, Muted, false);
        introLabel.Margin = new Padding(0, 0, 0, 18);
        layout.Controls.Add(introLabel);

        layout.Controls.Add(CreateCaption(Loc.T("NOME")));
        var nameTextBox = new TextBox
        {
            Font = new Font("Segoe UI", 10f), Height = 34,
            AccessibleName = Loc.T("Nome do contacto"), Margin = new Padding(0, 0, 0, 14)
        };
        layout.Controls.Add(nameTextBox);
        layout.Controls.Add(CreateCaption(Loc.T("CÓDIGO DE ACESSO")));
        var codeTextBox = new TextBox
        {
            Font = new Font("Segoe UI", 10f), Height = 34,
            AccessibleName = Loc.T("Código de acesso"), Margin = new Padding(0, 0, 0, 18)
        };
        layout.Controls.Add(codeTextBox);

        var saveButton = CreateButton(Loc.T("Guardar contacto"), primary: true);
        saveButton.Click += async (_, _) =>
        {
            // The name is trimmed before both checks, so "  ab  " is stored as "ab" and counts as
            // 2 characters toward the 64 limit.
            var name = nameTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show(dialog, Loc.T("Introduza o nome do contacto."), Loc.T("Contacto inválido"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                nameTextBox.Focus();
                return;
            }
            if (name.Length > 64)
            {
                MessageBox.Show(dialog, Loc.T("O nome pode ter no máximo 64 caracteres."), Loc.T("Contacto inválido"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                nameTextBox.Focus();
                return;
            }
            if (!RelayEndpoint.TryCreate(codeTextBox.Text, out var endpoint))
            {
                MessageBox.Show(dialog,
                    Loc.T("Introduza um código de acesso válido (8 a 32 letras e números)."),
                    Loc.T("Código inválido"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                codeTextBox.Focus();
                return;
            }
            // The duplicate test uses endpoint.Code, the value TryCreate produced, not the raw
            // text. It ignores case, so "abcd1234" matches a stored "ABCD1234".
            if (_contacts.Any(contact => string.Equals(contact.Code, endpoint.Code, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(dialog, Loc.T("Já existe um contacto com este código de acesso."),
                    Loc.T("Contacto duplicado"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                codeTextBox.Focus();
                return;
            }
            // The session fields are read into locals before the await, so the request uses the
            // values present at click time. With no session the dialog just closes, saving nothing
            // and showing no message.
            var user = _accountUser;
            var token = _accountToken;
            if (user is null || token is null) { dialog.Close(); return; }
            // Disabling the button and showing the wait cursor keeps a second click from starting
            // another request while the first is awaited. Both are undone only in the retryable
            // error branch.
            saveButton.Enabled = false;
            dialog.UseWaitCursor = true;
            try
            {
                // The returned list replaces the local contacts instead of the new contact being
                // appended.
                SetContacts(await _accountClient.AddContactsAsync(user, token,
                    [new UserContact { Name = name, Code = endpoint.Code }]));
                // The user may close the dialog while the request runs. ShowDialog then returns
                // and `using` disposes the form, so the form is only touched if it still exists.
                if (!dialog.IsDisposed) dialog.Close();
            }
            catch (AccountException exception) when (exception.SessionExpired)
            {
                // The session is cleared even if the dialog is already gone. The message is shown
                // only while the dialog still exists.
                ForgetAccountSession();
                if (!dialog.IsDisposed)
                {
                    MessageBox.Show(dialog, exception.Message, Loc.T("Sessão expirada"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    dialog.Close();
                }
            }
            catch (Exception exception) when (exception is AccountException or CertificateChangedException)
            {
                if (!dialog.IsDisposed)
                {
                    dialog.UseWaitCursor = false;
                    saveButton.Enabled = true;
                    var message = exception is CertificateChangedException
                        ? Loc.T("A identidade do servidor mudou. Termine a sessão e inicie-a de novo para confirmar.")
                        : exception.Message;
                    MessageBox.Show(dialog, message, Loc.T("Erro ao guardar"),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        };
        layout.Controls.Add(saveButton);

        var cancelButton = CreateButton(Loc.T("Cancelar"), primary: false);
        // Setting this as CancelButton also makes Esc close the dialog, and AcceptButton makes
        // Enter run the save handler.
        cancelButton.Click += (_, _) => dialog.Close();
        layout.Controls.Add(cancelButton);
        dialog.AcceptButton = saveButton;
        dialog.CancelButton = cancelButton;
        dialog.Controls.Add(layout);
        dialog.ShowDialog(this);
    }


    /// <summary>
    /// Shows a read-only dialog with the logo, version, description, runtime and OS, and author
    /// details. Its height is set after it appears so all of the content fits.
    /// </summary>
    private void ShowAboutDialog()
    {
        using var dialog = new Form
        {
            Text = Loc.T("Sobre a aplicação | EndpointPilot"), FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen, MaximizeBox = false, MinimizeBox = false,
            ShowInTaskbar = false, BackColor = Color.White, Font = Font, ClientSize = new Size(500, 100),
            Padding = new Padding(28, 24, 28, 24)
        };
        FitDialogToContent(dialog);
        var layout = CreateVerticalContent();
        layout.Dock = DockStyle.Fill;
        // The logo is disposed when this method returns. That happens only after ShowDialog ends,
        // so the image stays valid while the PictureBox shows it.
        using var logo = BrandAssets.LoadLogo();
        layout.Controls.Add(new PictureBox
        {
            Image = logo, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent,
            Size = new Size(ScaleForDpi(this, 270f), ScaleForDpi(this, 55f)),
            Margin = new Padding(0, 0, 0, 12), AccessibleName = "EndpointPilot"
        });
        // The version text comes from UpdateClient.CurrentVersion, set into the localized format
        // string.
        layout.Controls.Add(CreateLabel(
            Loc.F("Versão {0}", UpdateClient.CurrentVersion),
            12f, Color.FromArgb(29, 78, 216), bold: true));
        var descriptionLabel = CreateLabel(
            Loc.T("Aplicação de suporte técnico para partilhar o ecrã, controlar outro computador e enviar ficheiros pela Internet. Cada ligação só começa depois de ser autorizada."),
            9.5f, Muted, false);
        descriptionLabel.Margin = new Padding(0, 8, 0, 16);
        layout.Controls.Add(descriptionLabel);
        layout.Controls.Add(CreateCaption(Loc.T("AMBIENTE")));
        // Runtime and OS descriptions come from RuntimeInformation at display time and sit on two
        // lines.
        var environmentLabel = CreateLabel($"{System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}\r\n{System.Runtime.InteropServices.RuntimeInformation.OSDescription}", 9.5f, Color.FromArgb(30, 41, 59));
        environmentLabel.Margin = new Padding(0, 0, 0, 18);
        layout.Controls.Add(environmentLabel);
        layout.Controls.Add(CreateCaption(Loc.T("Desenvolvido por:")));
        var authorLabel = CreateLabel(Loc.T("Marta Lopes © 2026"), 10f, Ink, true);
        authorLabel.Margin = new Padding(0, 0, 0, 2);
        layout.Controls.Add(authorLabel);
        var websiteLink = new LinkLabel
        {
            Text = "www.martalopes.example", AutoSize = true, Font = new Font("Segoe UI", 9.5f),
            Margin = new Padding(0, 0, 0, 18), AccessibleName = Loc.T("Site de Marta Lopes")
        };
        // UseShellExecute hands the URL to the shell, which opens the default browser; a URL
        // cannot be started as an executable. Launch failures of the two caught kinds become a
        // warning instead of an unhandled exception.
        websiteLink.LinkClicked += (_, _) =>
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://www.martalopes.example") { UseShellExecute = true });
            }
            catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
            {
                MessageBox.Show(dialog, Loc.T("Não foi possível abrir o site no navegador."),
                    "EndpointPilot", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        layout.Controls.Add(websiteLink);
        var closeButton = CreateButton(Loc.T("Fechar"), primary: true);
        closeButton.Margin = new Padding(0, 12, 0, 0);
        closeButton.Click += (_, _) => dialog.Close();
        layout.Controls.Add(closeButton);
        dialog.Controls.Add(layout);
        dialog.AcceptButton = closeButton;
        // Enter and Esc both close the dialog, since it has only one button.
        dialog.CancelButton = closeButton;

        // The starting height of 100 is only a placeholder. Once the dialog is shown, its height
        // becomes the layout's preferred height plus the vertical padding plus 8, at most 40 px
        // under the screen's working area. For example, 400 + 48 + 8 gives 456.
        dialog.Shown += (_, _) => dialog.ClientSize = new Size(
            dialog.ClientSize.Width,
            Math.Min(layout.PreferredSize.Height + dialog.Padding.Vertical + 8, Screen.FromControl(dialog).WorkingArea.Height - 40));
        // The Shown handler above runs once the dialog is visible, when layout.PreferredSize
        // reflects the real content.
        dialog.ShowDialog(this);
    }
}
