/*
 * A fixed-size sign-in dialog built over a SeatBundle: it shows a licence summary, collects a user
 * ID and password, and hands both to Licensing.TryLogin. On success it writes an activation for
 * the trimmed ID through Licensing.WriteActivation, sets LoggedIn and SeatId, and closes. Callers
 * read those two fields after the form closes. An unusable bundle disables every input, so the
 * form can only be exited with LoggedIn false.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MuteXControlPanel
{
    public sealed class LoginForm : Form
    {
        /// <summary>
        /// Read by LicenceLine and the Usable check while the form is built, and passed to TryLogin
        /// on each attempt.
        /// </summary>
        private readonly SeatBundle _bundle;
        private TextBox _txtId, _txtPassword;
        private Label _lblError;
        private Button _btnSignIn;
        /// <summary>
        /// The brand orange, behind the Sign In button.
        /// </summary>
        private static Color Accent { get { return Brand.Orange; } }
        private static Color Bad { get { return Brand.Bad; } }
        private static Color TextMuted { get { return Brand.Muted; } }
        private static Color TextInk { get { return Brand.Ink; } }

        /// <summary>Populated by the app after a successful login, read by callers.</summary>
        public bool LoggedIn;
        /// <summary>
        /// Stays empty unless a sign-in succeeds. It then holds the trimmed user ID, the same value
        /// passed to WriteActivation.
        /// </summary>
        public string SeatId = "";

        public LoginForm(SeatBundle bundle)
        {
            // Must be assigned before the layout is built, because LicenceLine and the Usable
            // check further down read it.
            _bundle = bundle;

            Text = "MuteX — Sign In";
            ClientSize = new Size(460, 340);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Brand.CardBg;
            ForeColor = Brand.Ink;
            Padding = new Padding(24);
            Font = new Font("Segoe UI", 9.5f);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 8,
            };
            // Rows 0 to 6 size to their content: title, licence line, two label and box pairs, and
            // the error label. Row 7 is the percent filler.
            for (int r = 0; r < 7; r++)
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // filler pushes buttons down
            Controls.Add(layout);

            // Title
            layout.Controls.Add(new Label
            {
                Text = "MuteX Noise Cancellation",
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 4),
            }, 0, 0);

            // Licence summary line
            layout.Controls.Add(new Label
            {
                Text = LicenceLine(),
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = TextMuted,
                AutoSize = true,
                MaximumSize = new Size(410, 0),
                Margin = new Padding(0, 0, 0, 18),
            }, 0, 1);

            // User ID
            layout.Controls.Add(new Label { Text = "User ID", AutoSize = true, Margin = new Padding(0, 0, 0, 4) }, 0, 2);
            _txtId = new TextBox { Width = 410, Font = new Font("Segoe UI", 11f), Margin = new Padding(0, 0, 0, 12) };
            layout.Controls.Add(_txtId, 0, 3);

            // Password
            layout.Controls.Add(new Label { Text = "Password", AutoSize = true, Margin = new Padding(0, 0, 0, 4) }, 0, 4);
            _txtPassword = new TextBox { Width = 410, Font = new Font("Segoe UI", 11f), UseSystemPasswordChar = true, Margin = new Padding(0, 0, 0, 12) };
            // Pressing Enter in the password box runs the same path as clicking Sign In.
            _txtPassword.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) DoSignIn(); };
            layout.Controls.Add(_txtPassword, 0, 5);

            _lblError = new Label
            {
                Text = "",
                ForeColor = Bad,
                AutoSize = true,
                MaximumSize = new Size(410, 0),
                Margin = new Padding(0, 0, 0, 10),
            };
            layout.Controls.Add(_lblError, 0, 6);

            // Buttons
            var btnRow = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            var btnCancel = new Button { Text = "Exit", Width = 100, Height = 34 };
            // Exit explicitly leaves LoggedIn false, so the caller treats closing the dialog this
            // way as a failed sign-in.
            btnCancel.Click += (s, e) => { LoggedIn = false; Close(); };
            _btnSignIn = new Button
            {
                Text = "Sign In",
                Width = 120,
                Height = 34,
                FlatStyle = FlatStyle.Flat,
                BackColor = Accent,
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 9.5f),
                Margin = new Padding(0, 0, 10, 0),
            };
            _btnSignIn.FlatAppearance.BorderSize = 0;
            _btnSignIn.Click += (s, e) => DoSignIn();
            // With RightToLeft flow, the first control added (Exit) sits at the far right. Sign In
            // lands to its left, spaced by its 10-pixel right margin.
            btnRow.Controls.Add(btnCancel);
            btnRow.Controls.Add(_btnSignIn);
            Controls.Add(btnRow);

            // When the bundle is unusable, nothing can be submitted. The bundle's own Detail text
            // reuses the error label to explain why.
            if (!_bundle.Usable)
            {
                _txtId.Enabled = _txtPassword.Enabled = _btnSignIn.Enabled = false;
                _lblError.Text = _bundle.Detail;
            }

            // Focus is set on Shown, once the form is visible and the box can actually take focus.
            Shown += (s, e) => _txtId.Focus();
        }

        /// <summary>
        /// The seat count comes from Seats.Count. The expiry is converted to local time and printed
        /// as day, short month and year, and that clause is omitted entirely when the bundle has no
        /// expiry.
        /// </summary>
        string LicenceLine()
        {
            if (!_bundle.Usable)
                return "No valid licence found on this machine.";
            return "Licensed to " + _bundle.Customer + " — " + _bundle.Seats.Count + " seat(s)" +
                   (_bundle.ExpiresUtc.HasValue ? ", valid until " + _bundle.ExpiresUtc.Value.ToLocalTime().ToString("d MMM yyyy") : "");
        }

        void DoSignIn()
        {
            // Clears any message from a previous attempt so a stale error is not shown next to a
            // new result.
            _lblError.Text = "";
            string err;
            if (Licensing.TryLogin(_bundle, _txtId.Text, _txtPassword.Text, out err))
            {
                SeatId = _txtId.Text.Trim();
                Licensing.WriteActivation(SeatId);
                LoggedIn = true;
                Close();
            }
            else
            {
                _lblError.Text = err;
                // On failure the ID is kept, and the password is selected and refocused so the
                // user can simply retype it.
                _txtPassword.SelectAll();
                _txtPassword.Focus();
            }
        }
    }
}
