/*
 * Builds a fixed-size about dialog laid out in a two-column table. The first row holds the app
 * icon and a title with the version, a tagline spans both columns, then come label and value rows
 * for the developer and contact, and a right-aligned OK button ends it. The contact link tries the
 * shell's mail handler and falls back to the clipboard.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace QuickSnip
{
    public class AboutForm : Form
    {
        public AboutForm()
        {
            Text = "About QuickSnip";
            Icon = AppIcon.Get();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Ui.Bg;
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 10f);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            string versionText = version == null ? "" : $"{version.Major}.{version.Minor}.{version.Build}";

            var table = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(24, 20, 24, 18)
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // Requests the 48 by 48 image from the app icon; Zoom scales whatever size comes back
            // to fit the 48 by 48 box.
            var icon = new PictureBox
            {
                Image = new Icon(AppIcon.Get(), 48, 48).ToBitmap(),
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(48, 48),
                Margin = new Padding(0, 0, 16, 0)
            };
            var title = new Label
            {
                Text = "QuickSnip  " + versionText,
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 15f, FontStyle.Bold),
                Anchor = AnchorStyles.Left
            };
            table.Controls.Add(icon);
            table.Controls.Add(title);

            var tagline = new Label
            {
                Text = "Fast screen snipping with annotations.\nSnips are copied to your clipboard automatically.",
                AutoSize = true,
                ForeColor = Ui.Muted,
                Margin = new Padding(0, 12, 0, 12)
            };
            table.Controls.Add(tagline);
            table.SetColumnSpan(tagline, 2);

            // Builds the muted label for the left column; its right margin of 16 separates it from
            // the value beside it.
            Label Key(string text)
            {
                return new Label
                {
                    Text = text,
                    AutoSize = true,
                    ForeColor = Ui.Muted,
                    Margin = new Padding(0, 4, 16, 4)
                };
            }

            table.Controls.Add(Key("Developer"));
            table.Controls.Add(new Label { Text = Developer, AutoSize = true, Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold), Margin = new Padding(0, 4, 0, 4) });

            table.Controls.Add(Key("Contact"));
            var email = new LinkLabel
            {
                Text = ContactEmail,
                AutoSize = true,
                LinkColor = Ui.Blue,
                ActiveLinkColor = Color.White,
                Margin = new Padding(0, 4, 0, 4)
            };
            // Opens a mailto link through the shell. Any failure, such as no registered mail
            // handler, copies the address to the clipboard instead and says so.
            email.LinkClicked += (_, _) =>
            {
                try { Process.Start(new ProcessStartInfo("mailto:" + ContactEmail) { UseShellExecute = true }); }
                catch { Clipboard.SetText(ContactEmail); MessageBox.Show(this, "Email address copied to clipboard.", "QuickSnip"); }
            };
            table.Controls.Add(email);

            var ok = Ui.MakeButton("OK", Ui.Accent, 80);
            ok.Anchor = AnchorStyles.Right;
            ok.Margin = new Padding(0, 18, 0, 0);
            ok.Click += (_, _) => Close();
            table.Controls.Add(ok);
            table.SetColumnSpan(ok, 2);

            // OK is both the accept and the cancel button, so Enter and Escape both close the
            // dialog.
            AcceptButton = ok;
            CancelButton = ok;
            Controls.Add(table);
        }

        /// <summary>
        /// Shown in the Developer and Contact rows; the contact string is also the mailto target
        /// and the clipboard fallback text.
        /// </summary>
        public const string Developer = "WelbeRen";
        public const string ContactEmail = "contact@snipper.example";
    }
}
