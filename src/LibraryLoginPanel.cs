/*
 * Shows a centered sign-in card on a dark background and validates typed credentials through
 * NativeLibraryAuthority.AccountInput. The same card doubles as an update-required notice that
 * hides the input fields and sends the link to the downloads page instead of account sign-up. The
 * hosting form drives the card through small members that set the message text, toggle input, and
 * clear or focus fields. A static helper gives other buttons the same flat colors.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanneVo.Windows
{
    internal sealed class LibraryLoginPanel : UserControl
    {
        private readonly TextBox email;
        private readonly TextBox password;
        private readonly Label message;
        private readonly Label title;
        private readonly Label emailLabel;
        private readonly Label passwordLabel;
        private readonly LinkLabel signup;
        private readonly Panel card;
        private bool updateMode;

        internal LibraryLoginPanel()
        {
            email = new TextBox();
            password = new TextBox();
            message = new Label();
            card = new Panel();

            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(21, 23, 26);
            ForeColor = Color.FromArgb(244, 242, 237);
            Font = new Font("Segoe UI", 10F);

            card.Size = new Size(420, 286);
            card.BackColor = BackColor;
            var logo = new Label { Text = "LANNEVO", Font = new Font("Segoe UI", 20, FontStyle.Bold), ForeColor = Color.FromArgb(242, 181, 53), Location = new Point(0, 0), Size = new Size(420, 42) };
            title = new Label { Text = "Log in to your library", Location = new Point(0, 48), Size = new Size(420, 26) };
            emailLabel = new Label { Text = "Email", Location = new Point(0, 84), Size = new Size(420, 22) };
            email.Location = new Point(0, 108); email.Width = 420; email.MaxLength = 254; email.AccessibleName = "Email"; email.TabIndex = 0;
            passwordLabel = new Label { Text = "Password", Location = new Point(0, 146), Size = new Size(420, 22) };
            password.Location = new Point(0, 170); password.Width = 420; password.MaxLength = 256; password.UseSystemPasswordChar = true; password.AccessibleName = "Password"; password.TabIndex = 1;
            signup = new LinkLabel { Text = "Create an account on the website", Location = new Point(0, 212), Size = new Size(420, 24), LinkColor = Color.FromArgb(242, 181, 53), TabIndex = 2 };
            signup.LinkClicked += delegate
            {
                // The link target follows updateMode at click time. If starting the browser
                // throws, an address is shown in the message instead.
                try { System.Diagnostics.Process.Start(NativeLibraryAuthority.Origin + (updateMode ? "/#download" : "/#account")); }
                catch { Message = "Open " + NativeLibraryAuthority.Origin + "/#account in your browser."; }
            };
            message.Location = new Point(0, 246); message.Size = new Size(420, 40); message.ForeColor = Color.FromArgb(160, 168, 178);
            card.Controls.AddRange(new Control[] { logo, title, emailLabel, email, passwordLabel, password, signup, message });
            Controls.Add(card);
            Resize += delegate { PlaceCard(); };
            PlaceCard();
        }

        private void PlaceCard()
        {
            // Centers the fixed 420×286 card but keeps it at least 16 pixels from the top and left
            // edges. For example, a 400-wide client gives (400−420)/2 = −10, which is clamped to
            // 16.
            card.Left = Math.Max(16, (ClientSize.Width - card.Width) / 2);
            card.Top = Math.Max(16, (ClientSize.Height - card.Height) / 2);
        }

        internal void UpdateRequired(bool required)
        {
            updateMode = required;
            title.Text = required ? "Update required" : "Log in to your library";
            // In update mode, all four input labels and boxes are hidden together; leaving update
            // mode shows them again.
            emailLabel.Visible = passwordLabel.Visible = password.Visible = email.Visible = !required;
            signup.Text = required ? "Open LANNEVO downloads" : "Create an account on the website";
            // Any typed password is dropped whenever the mode changes.
            password.Clear();
        }

        internal string Message { set { message.Text = value; } }
        internal void Busy(bool busy) { email.Enabled = password.Enabled = !busy; }
        internal void Clear() { password.Clear(); }
        internal void FocusEmail() { email.Focus(); }

        /// <summary>
        /// The password box is cleared before validation, so a failed attempt needs retyping. The
        /// out values carry the raw text, and the normalized address from AccountInput is
        /// discarded.
        /// </summary>
        internal bool TakeCredentials(out string address, out string secret)
        {
            address = email.Text;
            secret = password.Text;
            password.Clear();
            string normalized;
            if (NativeLibraryAuthority.AccountInput(address, secret, out normalized))
                return true;
            // On rejection the focus moves to the now-empty password box.
            Message = "Enter a valid email and a password of 12–128 characters.";
            password.Focus();
            return false;
        }

        /// <summary>
        /// Primary buttons get the amber accent with dark text; the rest get a dark gray with light
        /// text.
        /// </summary>
        internal static void StyleButton(Button button, bool primary)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = primary ? Color.FromArgb(242, 181, 53) : Color.FromArgb(41, 45, 51);
            button.ForeColor = primary ? Color.FromArgb(23, 25, 28) : Color.FromArgb(244, 242, 237);
        }
    }
}
