/*
 * Lets the user manage the plugin's saved SQL Server connections and the full-backup schedule, all
 * stored in DatabasePluginBase settings. Each string in the settings list "Connections" is turned
 * into an MSSQLConnector by reloadList and shown in lstConns. Selecting a connection or clicking
 * Add fills the fields, and any typing calls edited(), which locks the list until saved() runs.
 * The settings button works in two steps: while it reads "Testa" it only tests the connection, and
 * once it reads "Spara" it writes the connection's reconstruct string back to the list. Host and
 * instance come either from text boxes or from a server search that a BackgroundWorker runs
 * through SMO into dataTable; closing the dialog restarts the application if any test, save or
 * remove click happened.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Data.Odbc;
using System.Data.SqlClient;

using System.Net.Sockets;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace MSSQLExpressPlugin.Dialogs
{
    partial class Configuration : Form
    {
        /// <summary>
        /// Written by bgWorkerLoader_DoWork on the worker thread and bound to cmbSQLInstance in
        /// bgWorkerLoader_RunWorkerCompleted on the UI thread.
        /// </summary>
        public DataTable dataTable = new DataTable();

            /// <summary>
            /// Host handler that supplies the message boxes, and is told to Refresh and
            /// contentChanged when the dialog closes.
            /// </summary>
            private DatabaseGUIHandler dbgh;
            /// <summary>
            /// Maps each saved reconstruct string to the connector built from it; reloadList
            /// rebuilds it from settings each time.
            /// </summary>
            private Dictionary<string, DatabaseConnector> known = new Dictionary<string, DatabaseConnector>();
            /// <summary>
            /// Set by any click on the settings button (test or save) or on Remove, even if nothing
            /// ends up stored; btnClose_Click restarts the application when it is true.
            /// </summary>
            private bool IsContentChanged = false;
            private bool isEdited;
            /// <summary>
            /// Null means add mode (set by btnAdd_Click, and null before any selection). Otherwise
            /// it is the selected connection's reconstruct string, captured when it was selected;
            /// btnCancel_Click and btnSave_Click only test whether it is null.
            /// </summary>
            private string prevReconstructInfo;

            public Configuration(DatabaseGUIHandler dbgh)
            {
                InitializeComponent();
                // Kept for the message boxes and for the calls made on close.
                this.dbgh = dbgh;
            }

            private void Configuration_Load(object sender, EventArgs e)
            {
                // Assigning Text fires txtDays_TextChanged, so loading also parses this value and
                // saves it back; a missing setting becomes "0".
                this.txtDays.Text = DatabasePluginBase.Instance.getSettings().getAtom("daysBetweenFullBackups", "0");
                // Assigning SelectedIndex fires cbxWeekdayForFullBackup_SelectedIndexChanged,
                // which stores the index again as dayForFullBackup.
                this.cbxWeekdayForFullBackup.SelectedIndex = DatabaseMonitorHandler.dayNumForFullBackup;
                // The settings group stays locked until a connection is selected or Add is
                // clicked.
                boxSettings.Enabled = false;
                reloadList();
                this.rdbManual.Checked = true;
                this.rdbFromServer.Checked = false;
                this.ImgLoder.Visible = false;

                this.txtHostname.Visible = true;
                this.txtInstance.Visible = true;
                this.cmbSQLInstance.Visible = false;
                this.label3.Visible = true;

            
            }
  
            private void reloadList()
            {
                known.Clear();
                // Entries are parsed one by one. An entry the MSSQLConnector constructor rejects
                // with ArgumentException is logged and left out of the list box, but it stays in
                // settings.
                foreach (String s in DatabasePluginBase.Instance.getSettings().getList("Connections"))
                {
                    DatabaseConnector dbc = null;
                    try
                    {
                        dbc = new MSSQLConnector(s);
                    }
                    catch (ArgumentException)
                    {
                        // Kunde inte hitta någon fabriksmetod
                        // Detta bör visas i loggen
                        Welmelio.Common.LogSystem.Log.Instance.WriteLine(Welmelio.Common.LogSystem.LogLevel.WARNING,
                                                                        "Kunde inte hitta anslutningsmetod för: " + s);
                    }
                    if (dbc != null)
                    {
                        // Dictionary.Add throws on a key that is already present, so two identical
                        // strings in settings would make reloadList throw before the list box is
                        // refilled.
                        known.Add(s, dbc);
                    }
                }
                lstConns.Items.Clear();
                // The list box holds the connector objects themselves and shows their ToString;
                // btnSave_Click and btnRemove_Click cast SelectedItem back to DatabaseConnector.
                foreach (DatabaseConnector dbc in known.Values)
                {
                    lstConns.Items.Add(dbc);
                }
            }

            /// <summary>
            /// Sätter datan i gui-fälten.
            /// </summary>
            /// <param name="dbc">Om denna parameter är satt till null, används settings-värdet från parameter editable</param>
            /// <param name="editable"></param>

            private void setFieldData(DatabaseConnector dbc, bool editable)
            {
                // Assigning each Text fires that box's TextChanged and so edited(), which disables
                // boxList. The last lines below then reset isEdited and the buttons, but boxList
                // stays disabled, so every caller runs saved() or re-enables boxList afterwards. A
                // null connector gives blank fields with instance SQLEXPRESS and free choice of
                // entry mode. An existing one locks the mode radios.
                if (dbc == null)
                {
                    txtHostname.Text = "";
                    txtUsername.Text = "";
                    txtInstance.Text = "SQLEXPRESS";
                    txtPassword.Text = "";
                    rdbManual.Enabled = true;
                    rdbFromServer.Enabled = true;
                }
                else
                {
                    txtHostname.Text = dbc.getHostname();
                    txtUsername.Text = dbc.getUsername();
                    txtInstance.Text = dbc.getConnector();
                    txtPassword.Text = dbc.getPassword();
                    btnSave.Enabled = true;
                    btnCancel.Enabled = true;
                    rdbManual.Enabled = false;
                    rdbFromServer.Enabled = false;
                }
                boxSettings.Enabled = editable;
                isEdited = false;
                // These lines run after either branch, so the Save and Cancel buttons always end
                // up disabled, whatever the branch set.
                this.btnSave.Enabled = false;
                this.btnCancel.Enabled = false;
                this.btnClose.Enabled = true;
            }

            private void lstConns_SelectedIndexChanged(object sender, EventArgs e)
            {
                // Clearing the selection, for example in reloadList, fires this with no item, and
                // the handler then does nothing.
                DatabaseConnector dbc = (DatabaseConnector)lstConns.SelectedItem;
                if (dbc == null)
                {
                    return;
                }
                // A non-null value switches btnSave_Click and btnCancel_Click to edit mode for
                // this connection.
                this.prevReconstructInfo = dbc.getReconstructInfo();
                setFieldData(dbc, true);
                // saved() must follow setFieldData to undo the list lock caused by the field
                // assignments. Because it also disables boxSettings, the group is enabled again
                // just below.
                saved();
                // Kan hapennligt nog vara undanbedd någon gång...
                boxSettings.Enabled = true;
                lstConns.Focus();
            }

            private void btnRemove_Click(object sender, EventArgs e)
            {
                // Set before the null check and the confirmation, so even a declined removal makes
                // closing restart the application.
                IsContentChanged = true;
                DatabaseConnector dbc = (DatabaseConnector)lstConns.SelectedItem;
                if (dbc == null)
                {
                    return;
                }
                if (this.dbgh.GetMainUI().ShowMessageBox("Vill du ta bort anslutningen: " + dbc.ToString() + "?",
                                                         "Bekräfta borttagning",
                                                         MessageBoxButtons.YesNo,
                                                         MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    List<string> settingslist = DatabasePluginBase.Instance.getSettings().getList("Connections");
                    string reconstructInfo = dbc.getReconstructInfo();
                    int i;
                    // Finds the first settings entry that matches the connector. If none matches,
                    // i ends equal to Count; for example, with two entries and no match, i is 2
                    // and the failure message is shown.
                    for (i = 0; i < settingslist.Count; i++)
                    {
                        if (dbc.CompareReconstructInfo(settingslist[i]))
                        {
                            break;
                        }
                    }
                    if (i >= settingslist.Count)
                    {
                        this.dbgh.GetMainUI().ShowMessageBox("Anslutningen kan inte hittas i konfigurationsfilen.",
                                                             "Borttagning misslyckades",
                                                             MessageBoxButtons.OK,
                                                             MessageBoxIcon.Warning);
                    }
                    else
                    {
                     
                        // Only the first matching entry is removed, and settings are saved right
                        // away.
                        settingslist.RemoveAt(i);
                        DatabasePluginBase.Instance.getSettings().save();
                    }
                    setFieldData(dbc, false);
                    reloadList();
                }
                // Runs on both Yes and No. Clearing the two boxes fires edited() again, which is
                // why boxList is re-enabled on the next line.
                ClearFields();
                boxList.Enabled = true;
            }

            private void edited()
            {
                boxList.Enabled = false;
                this.isEdited = true;
                this.btnSave.Enabled = true;
                this.btnCancel.Enabled = true;
                // isEdited was just set to true, so this always disables Close while edits are
                // pending.
                this.btnClose.Enabled = !isEdited;
                this.cmbSQLInstance.Enabled = true;

            }

            private void saved()
            {
                this.boxList.Enabled = true;
                this.isEdited = false;
                this.boxSettings.Enabled = false;
                this.btnSave.Enabled = false;
                this.btnCancel.Enabled = false;
                // isEdited is false here, so Close is always enabled again.
                this.btnClose.Enabled = !isEdited;

            }

            /// <summary>
            /// All four connection fields route to edited(), so even a single keystroke locks the
            /// list until Save or Cancel is used.
            /// </summary>
            private void txtHostname_TextChanged(object sender, EventArgs e)
            {
                this.edited();
            }

            private void txtPassword_TextChanged(object sender, EventArgs e)
            {
                this.edited();
            }

            private void txtInstance_TextChanged(object sender, EventArgs e)
            {
                this.edited();
            }

            private void txtUsername_TextChanged(object sender, EventArgs e)
            {
                this.edited();
            }

            private void btnCancel_Click(object sender, EventArgs e)
            {
                // Add mode asks only for a plain confirmation; edit mode needs a selected
                // connection and names it in the question.
                if (prevReconstructInfo == null)
                {
                    if (this.dbgh.GetMainUI().ShowMessageBox("Vill du avbryta?",
                                                        "Bekräfta avbryt",
                                                        MessageBoxButtons.YesNo,
                                                        MessageBoxIcon.Question) == DialogResult.No)
                    {
                        return;
                    }
                    setFieldData(null, false);
                    reloadList();
                    saved();
                }
                else
                {
                    // With nothing selected, Cancel does nothing and the pending edits stay.
                    DatabaseConnector dbc = (DatabaseConnector)lstConns.SelectedItem;
                    if (dbc == null)
                    {
                        return;
                    }
                    if (this.dbgh.GetMainUI().ShowMessageBox("Vill du ta bort ändringarna för: " + dbc.ToString() + "?",
                                                             "Bekräfta avbryt",
                                                             MessageBoxButtons.YesNo,
                                                             MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        // Both branches drop the edits by rebuilding every connector from settings
                        // with reloadList, which also clears the selection; saved() then unlocks
                        // the list.
                        setFieldData(null, false);
                        reloadList();
                        saved();
                    }
                }
            }

            private void btnSave_Click(object sender, EventArgs e)
            {
                this.IsContentChanged = true;
                // The button text selects the mode. A successful test below changes it to "Spara",
                // and later clicks then take the save branch.
                if (this.btnSave.Text == "Testa")
                {
                    try
                    {
                        MSSQLConnector testConnDBC = null;
                        testConnDBC = new MSSQLConnector();
                       
                        // In server mode, host and instance come from the row chosen in the search
                        // results. In manual mode they come from the text boxes. Username and
                        // password come from the text boxes in both modes.
                        if (rdbFromServer.Checked == true)
                        {
                            string serverName = "";
                            string InstanceName = "";
                            if (!string.IsNullOrEmpty(cmbSQLInstance.Text))
                            {
                                // cmbSQLInstance displays the Server column and is bound to
                                // dataTable, so the selected item is the chosen row itself: rows
                                // (PC1, SQLEXPRESS) and (PC1, DEV) with the second one selected
                                // give instance DEV.
                                var sqlServer = ((DataRowView)cmbSQLInstance.SelectedItem).Row;
                                serverName = Convert.ToString(sqlServer["Server"]);
                                InstanceName = Convert.ToString(sqlServer["Instance"]);
                            }
                            else
                            {
                                // An empty combo text means the search found nothing or no row is
                                // chosen, so no connection is tried.
                                MessageBox.Show("No Connection found", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                return;
                            }
                            testConnDBC.setUsername(this.txtUsername.Text);                                                        
                            testConnDBC.setPassword(this.txtPassword.Text);                           
                            testConnDBC.setConnector(InstanceName);
                            testConnDBC.setHostname(serverName);
                            
                        }
                        else if (rdbManual.Checked == true)
                        {                           
                            testConnDBC.setConnector(this.txtInstance.Text);
                            testConnDBC.setUsername(this.txtUsername.Text);
                            testConnDBC.setPassword(this.txtPassword.Text);
                            testConnDBC.setHostname(this.txtHostname.Text);                            
                        }
                       
                        // The test uses a throwaway connector, so nothing is written to settings
                        // here.
                        bool success = testConnDBC.CheckDBConnection();                       
                        if (success)
                        {
                            dbgh.GetMainUI().ShowMessageBox("Anslutning lyckades",
                                                      "Databasanslutning",
                                                      MessageBoxButtons.OK,
                                                      MessageBoxIcon.Information);
                            btnSave.Text = "Spara";
                        }
                        else
                        {
                            dbgh.GetMainUI().ShowMessageBox("Anslutningen misslyckades", "Databasanslutning", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception during the test is only logged, and the button stays on
                        // "Testa".
                        Welmelio.Common.LogSystem.Log.Instance.WriteLine(Welmelio.Common.LogSystem.LogLevel.ERROR, " MSSQLExpressPlugin.Dialogs|Configuration|btnTestConnection_Click|Exception: " + ex.Message);
                    }
                }
                else
                {
                    try
                    {
                        DatabaseConnector currentDBC = null;
                        // Add mode builds a new connector from the fields. Edit mode takes the
                        // selected list object itself, which still holds the values stored when it
                        // was selected, so the search below can find the old entry.
                        if (prevReconstructInfo == null)
                        {
                            currentDBC = new MSSQLConnector();

                            if (rdbFromServer.Checked == true)
                            {
                                string serverName = "";
                                string InstanceName = "";
                                if (!string.IsNullOrEmpty(cmbSQLInstance.Text))
                                {
                                    var sqlServer = ((DataRowView)cmbSQLInstance.SelectedItem).Row;
                                    serverName = Convert.ToString(sqlServer["Server"]);
                                    InstanceName = Convert.ToString(sqlServer["Instance"]);
                                }
                                else
                                {
                                    MessageBox.Show("No Connection found", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    return;
                                }
                                currentDBC.setUsername(this.txtUsername.Text);
                                currentDBC.setPassword(this.txtPassword.Text);
                                currentDBC.setConnector(InstanceName);
                                currentDBC.setHostname(serverName);
                                
                            }
                            else if (rdbManual.Checked == true)
                            {
                                currentDBC.setConnector(this.txtInstance.Text);
                                currentDBC.setUsername(this.txtUsername.Text);
                                currentDBC.setPassword(this.txtPassword.Text);
                                currentDBC.setHostname(this.txtHostname.Text);
                            }
                        }
                        else
                        {
                            // In edit mode this connector object is changed in place by the
                            // setters further down.
                            currentDBC = (DatabaseConnector)lstConns.SelectedItem;
                            if (currentDBC == null)
                            {
                                // Detta ska inte kunna hända
                                return;
                            }
                        }
                        try
                        {
                            List<string> list = DatabasePluginBase.Instance.getSettings().getList("Connections");
                            string reconstructInfo = currentDBC.getReconstructInfo();
                            int i;
                            // In edit mode currentDBC still holds the old values here, so this
                            // finds the entry stored when the row was selected. In add mode it
                            // finds an entry equal to the typed one, which is then replaced
                            // instead of added twice. Only the first match is removed, and only
                            // once the new values are read, so a return or error keeps it.
                            for (i = 0; i < list.Count; i++)
                            {
                                if (currentDBC.CompareReconstructInfo(list[i]))
                                {
                                    break;
                                }
                            }
                            // If nothing matched, i equals list.Count and the save only appends;
                            // the message just tells the user that a new entry will be added.
                            if (i >= list.Count)
                            {
                                dbgh.GetMainUI().ShowMessageBox("Lägger till ny anslutning.",
                                                      "Ny anslutning",
                                                      MessageBoxButtons.OK,
                                                      MessageBoxIcon.Information);
                            }

                            // The fields are applied again here. In add mode this repeats the
                            // values set above; in edit mode this is where the new values first
                            // reach the connector.
                            if (rdbFromServer.Checked == true)
                            {
                                string serverName = "";
                                string InstanceName = "";
                                if (!string.IsNullOrEmpty(cmbSQLInstance.Text))
                                {
                                    var sqlServer = ((DataRowView)cmbSQLInstance.SelectedItem).Row;
                                    serverName = Convert.ToString(sqlServer["Server"]);
                                    InstanceName = Convert.ToString(sqlServer["Instance"]);
                                }
                                else
                                {
                                    MessageBox.Show("No Connection found", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    return;
                                }
                                currentDBC.setUsername(this.txtUsername.Text);
                                currentDBC.setPassword(this.txtPassword.Text);
                                currentDBC.setConnector(InstanceName);
                                currentDBC.setHostname(serverName);
                                
                            }
                            else if (rdbManual.Checked == true)
                            {
                                currentDBC.setConnector(this.txtInstance.Text);
                                currentDBC.setUsername(this.txtUsername.Text);
                                currentDBC.setPassword(this.txtPassword.Text);
                                currentDBC.setHostname(this.txtHostname.Text);
                            }
                            // An edited entry is removed from its old position and appended at the
                            // end. For example, editing A in [A, B] gives [B, A'], and adding C
                            // with no match gives [A, B, C].
                            if (i < list.Count)
                            {
                                list.RemoveAt(i);
                            }
                            list.Add(currentDBC.getReconstructInfo());                          
                            DatabasePluginBase.Instance.getSettings().save();
                            // The list is rebuilt from the saved strings, so the list box shows
                            // the stored state rather than the edited object.
                            reloadList();
                            saved();                           
                        }
                        catch (ArgumentException ae)
                        {
                            // An ArgumentException raised while updating or writing the entry is
                            // shown to the user and logged. Any other exception reaches the outer
                            // catch and is only logged.
                            dbgh.GetMainUI().ShowMessageBox(ae.Message,
                                                      "Fel vid sparande",
                                                      MessageBoxButtons.OK,
                                                      MessageBoxIcon.Error);
                            Welmelio.Common.LogSystem.Log.Instance.WriteLine(Welmelio.Common.LogSystem.LogLevel.ERROR, " MSSQLExpressPlugin.Dialogs|Configuration|btnSave_Click|Exception: " + ae.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        Welmelio.Common.LogSystem.Log.Instance.WriteLine(Welmelio.Common.LogSystem.LogLevel.ERROR, " MSSQLExpressPlugin.Dialogs|Configuration|btnSave_Click|Exception: " + ex.Message);
                    }
                }
            }

            /// <summary>
            /// Parses a port number and falls back to 3306 when parsing fails or the value is out
            /// of range: "1433" gives "1433", while "abc" and "70000" both give "3306".
            /// </summary>
            private string validatePortNumber(string portStr)
            {
                int port = 3306;
                try
                {
                    port = int.Parse(portStr);
                }
                catch (Exception) { }
                // The range 0 to 65535 covers every port a TCP port field can hold.
                if (port < 0 || port > 65535)
                {
                    // Sätt port till Default DB port ifall porten ej är i valt interval.
                    port = 3306;
                }
                return port.ToString();
            }

            private void btnAdd_Click(object sender, EventArgs e)
            {
                // A null value puts Save and Cancel in add mode.
                this.prevReconstructInfo = null;
                setFieldData(null, true);
                // saved() removes the list lock caused by blanking the fields, but it also
                // disables boxSettings, so the group and both radios are enabled again below.
                saved();
                boxSettings.Enabled = true;
                this.rdbManual.Enabled = true;
                this.rdbFromServer.Enabled = true;
                // Starts each new connection in manual mode, with the host and instance text boxes
                // showing.
                this.rdbManual.Checked = true;
                this.rdbFromServer.Checked = false;
            }

            private void txtDays_TextChanged(object sender, EventArgs e)
            {
                string days = "0";
                try
                {
                    // Parses the text as an unsigned number. The raw text is stored and saved
                    // first, and if the normalized form differs, it is written back, which fires
                    // this handler again and stores it. For example, "007" is stored, then
                    // rewritten as "7" and stored again.
                    days = uint.Parse(txtDays.Text).ToString();
                    DatabasePluginBase.Instance.getSettings().setAtom("daysBetweenFullBackups", txtDays.Text);
                    DatabasePluginBase.Instance.getSettings().save();
                    if (days != txtDays.Text)
                    {
                        txtDays.Text = days;
                    }
                }
                catch (Exception)
                {
                    // Text that does not parse, such as "", "-1" or "abc", is replaced with "0",
                    // and the re-fired handler then stores "0".
                    txtDays.Text = days;
                }
            }

            private void btnClose_Click(object sender, EventArgs e)
            {
                this.dbgh.Refresh();
                // Calls the Dispose declared below, which notifies dbgh before the form is
                // disposed.
                this.Dispose();

                // Gör så att programmet startas om, måste göras efter spara
                if (IsContentChanged)
                {
                    // The restart happens after dispose and after any settings were saved by the
                    // handlers above.
                    Application.Restart();
                }
            }

            /// <summary>
            /// Declared with new, so it hides Form.Dispose instead of overriding it: only calls
            /// made through a Configuration reference run contentChanged.
            /// </summary>
            public new void Dispose()
            {
                dbgh.contentChanged();
                base.Dispose();
            }

            private void cbxWeekdayForFullBackup_SelectedIndexChanged(object sender, EventArgs e)
            {
                // Index 0 is the first item, Måndag, and index 6 is Söndag. With no selection the
                // index is -1, and 0 is stored instead.
                int i = this.cbxWeekdayForFullBackup.SelectedIndex;
                try
                {
                    if (i < 0 || i > 6)
                    {
                        i = 0;
                    }
                    DatabasePluginBase.Instance.getSettings().setAtom("dayForFullBackup", i.ToString());
                    DatabasePluginBase.Instance.getSettings().save();
                }
                catch (Exception)
                {
                    // If storing or saving throws, the combo is set to i, which by then is in the
                    // range 0 to 6.
                    this.cbxWeekdayForFullBackup.SelectedIndex = i;
                }
            }

            /// <summary>
            /// Runs on the worker thread, so UI changes are marshalled with Invoke. The result is
            /// left in dataTable for the completion handler.
            /// </summary>
            private void bgWorkerLoader_DoWork(object sender, DoWorkEventArgs e)
            {
                try
                {
                    // If the SMO search throws, dataTable keeps this empty table, so the
                    // completion handler binds an empty list and the Test and Save branches report
                    // that no connection was found.
                    dataTable = new DataTable();
                    // SmoApplication.EnumAvailableSqlServers returns one row per SQL Server
                    // instance it finds; the Test and Save branches read only its Server and
                    // Instance columns.
                    dataTable = SmoApplication.EnumAvailableSqlServers();

                    this.ImgLoder.Invoke((MethodInvoker)delegate { ImgLoder.Visible = false; });

                }
                catch (Exception)
                {
                    if (bgWorkerLoader.IsBusy)
                    {
                        bgWorkerLoader.CancelAsync();
                        this.ImgLoder.Visible = false;
                    }
                }
                finally
                {
                    // Hides the loading image whether or not the search succeeded.
                    this.ImgLoder.Invoke((MethodInvoker)delegate { ImgLoder.Visible = false; });
                }
            }

            /// <summary>
            /// Runs on the UI thread once DoWork ends, whether it succeeded or failed.
            /// </summary>
            private void bgWorkerLoader_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
            {
                try
                {


                    // Items.Clear throws while a data source is bound.
                    // rdbFromServer_CheckedChanged sets DataSource to null before it starts the
                    // worker, so this normally succeeds; if it throws, the catch only hides the
                    // loading image.
                    this.cmbSQLInstance.Items.Clear();

                    if (dataTable == null)
                    {
                        this.ImgLoder.Visible = false;
                    }

                    // Binding the table replaces the items, so the selected item becomes a
                    // DataRowView of the chosen row.
                    cmbSQLInstance.DataSource = dataTable;
                    // The Test and Save lookups take the selected row itself; the list shows its
                    // Server column.
                    cmbSQLInstance.DisplayMember = "Server";
                    this.ImgLoder.Visible = false;
                }
                catch (Exception)
                {
                    this.ImgLoder.Visible = false;
                }
                this.ImgLoder.Visible = false;
            }

            /// <summary>
            /// Clears only the credentials; each assignment fires edited(), so the caller has to
            /// unlock boxList afterwards.
            /// </summary>
            public void ClearFields()
            {
                this.txtPassword.Text = "";
                this.txtUsername.Text = "";
            }

            /// <summary>
            /// Shows the host and instance text boxes and hides the search combo. Any exception is
            /// swallowed.
            /// </summary>
            private void rdbManual_CheckedChanged(object sender, EventArgs e)
            {
                try
                {
                    this.ImgLoder.Visible = false;
                    this.txtHostname.Visible = true;
                    this.txtInstance.Visible = true;
                    this.cmbSQLInstance.Visible = false;
                    this.label3.Visible = true;
                    if (bgWorkerLoader.IsBusy)
                    {
                        bgWorkerLoader.CancelAsync();
                    }
                }
                catch (Exception)
                {
                }
            }

            private void rdbFromServer_CheckedChanged(object sender, EventArgs e)
            {
                try
                {
                    // Unbinds the previous results first, so that
                    // bgWorkerLoader_RunWorkerCompleted can clear the items before binding the new
                    // table.
                    this.cmbSQLInstance.DataSource = null;
                    this.txtHostname.Visible = false;
                    this.txtInstance.Visible = false;
                    this.cmbSQLInstance.Visible = true;
                    this.ImgLoder.Visible = true;
                    this.label3.Visible = false;
                    // RunWorkerAsync throws if the worker is still running. The empty catch then
                    // lets the earlier search finish and fill the combo.
                    bgWorkerLoader.RunWorkerAsync();

                }
                catch (Exception)
                {
                }
            }
        }
}
