using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BrileVik {
    /// <summary>
    /// Administrativni dijalog: status instalacije, podešavanja (help.json),
    /// auto-update scheduled task i prečica na Desktopu.
    /// </summary>
    internal sealed class AdminForm : Form {
        /// <summary>
        /// Read once, when the form is built. Success in Install closes the form, so this value
        /// never has to change while the form is open.
        /// </summary>
        private readonly bool installed = AppPaths.IsInstalled;

        private readonly Label lblSave;

        private readonly TextBox txtUrl = new TextBox();
        private readonly ComboBox cmbDepartment = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox txtId = new TextBox { MaxLength = 50 };
        private readonly TextBox txtCode = new TextBox { MaxLength = 50 };
        private readonly TextBox txtFirma = new TextBox();
        private readonly TextBox txtLoc = new TextBox { MaxLength = 100 };
        private readonly TextBox txtOpis = new TextBox { MaxLength = 100 };

        private readonly Label lblTask;
        private readonly Button btnTask;

        private readonly Label lblShortcut;
        private static readonly string[] DepartmentLabels = {
            "Pošalji na klasifikaciju", "Tehnička podrška", "Servis"
        };

        public AdminForm() {
            Text = "BrileVik – administracija";
            Icon = Ui.AppIcon();

            Font = Ui.BaseFont();
            // WinForms autoscaling is turned off. Sizes and spacing come from Ui.S and Ui.P
            // instead, so scaling is not applied twice.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = Ui.P(16, 12, 16, 16);
            int content = Ui.S(540);

            // This panel is not docked, so it is placed by hand at the form's padding. The
            // auto-sized form then grows around it.
            var root = new TableLayoutPanel {
                ColumnCount = 1,
                Location = new Point(Padding.Left, Padding.Top),
                Margin = Padding.Empty,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, content));
            root.Controls.Add(Ui.Header("BrileVik " + AppPaths.VersionString, 13, 36));

            // --- Instalacija ---
            var instSection = Section(root, "Instalacija");
            if (installed) {
                instSection.Controls.Add(
                    Wrap(Ui.Label("Instaliran u " + AppPaths.InstallDir, color: Ui.Ok), content),
                    0, 0);
            } else {
                instSection.Controls.Add(
                    Wrap(Ui.Label(
                        "Program nije instaliran.\n" +
                        "Pokrenut iz: " + AppPaths.CurrentDir + "\n" +
                        "Ciljni folder: " + AppPaths.InstallDir,
                        color: Ui.Warn), content),
                    0, 0);
                var install = Ui.Button("Instaliraj", true);
                install.Margin = Ui.P(0, 8, 0, 0);
                install.Click += (_, __) => Install();
                instSection.Controls.Add(install, 0, 1);
            }

            // --- Podešavanja (help.json) ---
            var settings = Section(root, "Podešavanja (help.json)", 2);
            AddField(settings, 0, "Ticket URL", txtUrl);
            // Items are matched by index to HelpConfig.Departments in LoadSettings and Save. This
            // list must keep the same order and length as that array.
            cmbDepartment.Items.AddRange(DepartmentLabels);
            AddField(settings, 1, "Department", cmbDepartment);
            AddField(settings, 2, "Šifra partnera", txtId);
            AddField(settings, 3, "Šifra pod mjesta", txtCode);
            AddField(settings, 4, "Firma", txtFirma);
            AddField(settings, 5, "Lokacija", txtLoc);
            AddField(settings, 6, "Opis računara", txtOpis);

            var saveRow = Row();
            var save = Ui.Button("Sačuvaj", true);
            save.Click += (_, __) => Save();
            saveRow.Controls.Add(save);
            lblSave = Ui.Label(color: null);
            lblSave.Margin = Ui.P(4, 8, 0, 0);
            saveRow.Controls.Add(lblSave);
            settings.Controls.Add(saveRow, 1, 7);

            // --- Auto-update ---
            var task = Section(root, "Auto-update");
            lblTask = Ui.Label();
            task.Controls.Add(lblTask, 0, 0);
            btnTask = Ui.Button("", false);
            btnTask.Margin = Ui.P(0, 8, 0, 0);
            btnTask.Click += (_, __) => ToggleTask();
            task.Controls.Add(btnTask, 0, 1);

            // --- Prečica na Desktopu ---
            var shortcut = Section(root, "Prečica na Desktopu");
            lblShortcut = Wrap(Ui.Label(color: null), content);
            shortcut.Controls.Add(lblShortcut, 0, 0);
            var createShortcut = Ui.Button("Napravi prečicu na Desktopu", false);
            createShortcut.Margin = Ui.P(0, 8, 0, 0);
            createShortcut.Click += (_, __) => CreateShortcut();
            shortcut.Controls.Add(createShortcut, 0, 1);

            Controls.Add(root);
            // Parent is the GroupBox that Section created, so the whole group is disabled, heading
            // included. Nothing except installing can be changed until the program runs from
            // InstallDir.
            settings.Parent.Enabled = installed;
            task.Parent.Enabled = installed;
            shortcut.Parent.Enabled = installed;
            // These run after every control exists, because they write into lblSave, lblTask,
            // btnTask and lblShortcut.
            LoadSettings();
            RefreshTask();
            RefreshShortcut();
        }

        private static TableLayoutPanel Section(TableLayoutPanel root, string title, int columns = 1) {
            var box = new GroupBox {
                Text = title,
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = Ui.P(10, 6, 10, 10),
                Margin = Ui.P(0, 10, 0, 0)
            };
            var table = new TableLayoutPanel {
                ColumnCount = columns,
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            // With two columns, the first sizes itself to the widest label and the second takes
            // the rest. With one column there is only the 100 % column.
            if (columns == 2)
                table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            box.Controls.Add(table);
            root.Controls.Add(box);
            return table;
        }

        private static void AddField(TableLayoutPanel table, int row, string label, Control input) {
            var l = Ui.Label(label);
            l.Anchor = AnchorStyles.Left;
            l.Margin = Ui.P(0, 4, 12, 4);
            table.Controls.Add(l, 0, row);
            input.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            input.Margin = Ui.P(0, 4, 0, 4);
            table.Controls.Add(input, 1, row);
        }

        private static FlowLayoutPanel Row() {
            return new FlowLayoutPanel {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = Ui.P(0, 8, 0, 0)
            };
        }

        private static Label Wrap(Label l, int width) {
            // A zero height leaves height unlimited, so the label wraps at this width and grows
            // downward.
            l.MaximumSize = new Size(width - Ui.S(24), 0);
            return l;
        }

        // --- Instalacija ---

        private void Install() {
            try {
                UseWaitCursor = true;
                Setup.Install();
                // The wait cursor is reset only on failure, because on success the form closes.
                Close();
            } catch (Exception ex) {
                UseWaitCursor = false;
                Error("Instalacija nije uspjela.", ex);
            }
        }

        // --- Podešavanja ---

        private void LoadSettings() {
            var config = HelpConfig.Load(AppPaths.ConfigPath);
            // A null config covers both a missing help.json and one that could not be read.
            // File.Exists tells the two apart for the message.
            if (config == null) {
                cmbDepartment.SelectedIndex = 0;
                txtUrl.Text = "https://podrska.example/";
                if (installed) {
                    SetStatus(lblSave,
                        File.Exists(AppPaths.ConfigPath)
                            ? "help.json nije ispravan – unesite podešavanja i sačuvajte."
                            : "help.json ne postoji – unesite podešavanja i sačuvajte.",
                        Ui.Warn);
                    // The focus is set in Shown because a control cannot take focus before the
                    // form is visible.
                    Shown += (_, __) => txtUrl.Focus();
                }
                return;
            }

            txtUrl.Text = config.TicketUrl;
            cmbDepartment.SelectedIndex =
                Math.Max(0, Array.IndexOf(HelpConfig.Departments, config.Department));
            txtId.Text = config.Id;
            txtCode.Text = config.Code;
            txtFirma.Text = config.Firma;
            txtLoc.Text = config.Loc;
            txtOpis.Text = config.Opis;
        }

        private void Save() {
            var url = txtUrl.Text.Trim();
            if (!TicketUrl.IsValidBase(url)) {
                SetStatus(lblSave, "Ticket URL mora biti puna adresa (https://…).", Ui.Warn);
                txtUrl.Focus();
                return;
            }
            var id = txtId.Text.Trim();
            if (id.Length == 0) {
                SetStatus(lblSave, "Unesite šifru partnera.", Ui.Warn);
                txtId.Focus();
                return;
            }

            // All fields are stored trimmed. Only the URL and the partner code are required, the
            // rest may be empty.
            var config = new HelpConfig {
                TicketUrl = url,
                Department = HelpConfig.Departments[Math.Max(0, cmbDepartment.SelectedIndex)],
                Id = id,
                Code = txtCode.Text.Trim(),
                Firma = txtFirma.Text.Trim(),
                Loc = txtLoc.Text.Trim(),
                Opis = txtOpis.Text.Trim()
            };
            try {
                config.Save(AppPaths.ConfigPath);
                SetStatus(lblSave, "Sačuvano.", Ui.Ok);
            } catch (Exception ex) {
                // On failure lblSave keeps its previous text, so it may still read "Sačuvano."
                // from an earlier save.
                Error("Snimanje help.json nije uspjelo.", ex);
            }
        }

        // --- Auto-update ---

        private void RefreshTask() {
            bool exists;
            // If the check fails, it is reported as "not enabled", and the button then offers to
            // create the task.
            try { exists = Setup.UpdateTaskExists(); } catch { exists = false; }
            if (exists)
                SetStatus(lblTask, "Uključen (svaki dan u 10:00 i pri pokretanju računara).", Ui.Ok);
            else
                SetStatus(lblTask, "Nije uključen.", Ui.Muted);
            btnTask.Text = exists ? "Ukloni" : "Instaliraj";
            // Tag holds the state from the last refresh. ToggleTask acts on it without checking
            // again.
            btnTask.Tag = exists;
        }

        private void ToggleTask() {
            try {
                UseWaitCursor = true;
                bool exists = btnTask.Tag is bool && (bool)btnTask.Tag;
                if (exists) Setup.DeleteUpdateTask();
                else Setup.CreateUpdateTask();
            } catch (Exception ex) {
                Error("Promjena scheduled task-a nije uspjela.", ex);
            } finally {
                UseWaitCursor = false;
                // The refresh runs in finally so that the label and button show the real state
                // after success or failure.
                RefreshTask();
            }
        }

        // --- Prečica ---

        private void RefreshShortcut() {
            if (Setup.ShortcutExists())
                SetStatus(lblShortcut, "Postoji: " + AppPaths.ShortcutPath, Ui.Ok);
            else
                SetStatus(lblShortcut, "Ne postoji.", Ui.Muted);
        }

        private void CreateShortcut() {
            try { Setup.CreateShortcut(); }
            catch (Exception ex) { Error("Pravljenje prečice nije uspjelo.", ex); }
            RefreshShortcut();
        }

        // -------------------------------------------------------------

        private static void SetStatus(Label label, string text, Color color) {
            label.Text = text;
            label.ForeColor = color;
        }

        private void Error(string message, Exception ex) {
            // The exception text follows after a blank line. The caption is the form title.
            MessageBox.Show(this, message + "\n\n" + ex.Message, Text,
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
