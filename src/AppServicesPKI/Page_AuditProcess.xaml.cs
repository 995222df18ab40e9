/*
 * Shows a page that lists audit records of signature or certificate processes from a chosen date
 * onward for the logged-in company. The constructor takes the login, database, site URL,
 * connection string, version and company code from the application's shared properties, and loads
 * the client logo from the site URL. The calendar fills tbDate as day/month/year text.
 * buAccept_Click parses that text, queries cynovo_TrustAudit through cmDB_app, copies the rows
 * into a local table and binds it to the grid. Cancel returns to the main page, and gfOut closes
 * the application.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Ionic.Zip;
using System.Data;
using System.Windows.Data;

namespace appServicesPKI
{
    /// <summary>
    /// Lógica de interacción para Page_AuditProcess.xaml
    /// </summary>
    public partial class Page_AuditProcess : Page
    {
        /// <summary>
        /// Holds name/value pairs for query parameters. Str_Param[i] holds the placeholder and
        /// Obj_Param[i] its value, and Cant_Param tells dba_DataSet_Param how many leading slots to
        /// read.
        /// </summary>
        public int Cant_Param;
        public string[] Str_Param = new string[60];
        public object[] Obj_Param = new object[60];
        public string strDB;
        public DataSet dsDB;
        public cmDB_app cmd;

        public string connStr_root;
        public string pSiteFTPaddress;
        public string pSiteFTPpath;
        public string pSiteFTPuser;
        public string pSiteFTPpassword;
        public string acpSiteURL;
        public string acpConnStr;
        public string acpVersion;
        public string acpCompany;
        public bool CargaDDL;

        public Page_AuditProcess()
        {
            InitializeComponent();

            // AGREGAR PARA LAS APPLICACIONES .NET
            lbLoginName.Content = (string)System.Windows.Application.Current.Properties["acpLoginName"];
            lbLoginUserName.Content = (string)System.Windows.Application.Current.Properties["acpLoginUserName"];
            lbdbAccess.Content = (string)System.Windows.Application.Current.Properties["acpDataBase"];
            this.acpSiteURL = (string)System.Windows.Application.Current.Properties["acpSiteURL"];
            this.acpConnStr = (string)System.Windows.Application.Current.Properties["acpConnStr"];
            this.acpVersion = (string)System.Windows.Application.Current.Properties["acpVersion"];
            this.acpCompany = (string)System.Windows.Application.Current.Properties["acpCompanyCode"];

            System.Windows.Media.Imaging.BitmapImage logo = new System.Windows.Media.Imaging.BitmapImage();
            logo.BeginInit();
            // The logo URI is the site URL text with the file name appended, so acpSiteURL must be
            // an absolute URI ending in a path separator for the image to resolve.
            logo.UriSource = new System.Uri(this.acpSiteURL + "LogoClienteServices.png", System.UriKind.Absolute);
            logo.EndInit();
            ImageClient.Source = logo;

            this.lbVersion.Content = this.acpVersion;
            this.CargaDDL = false;

            InitializeVariable();
        }

        private void InitializeVariable()
        {
            // The page starts with an empty date, no message and the grid hidden. The grid appears
            // only after a query returns rows.
            this.lbMsg.Visibility = Visibility.Hidden;
            tbDate.Text = "";
            this.lbMsg.Content = "";
            this.lbProcessTitle.Content = "";
            this.dgAuditSign.Visibility = Visibility.Hidden;
        }

        void DateChanged(object sender, SelectionChangedEventArgs e)
        {
            this.lbMsg.Visibility = Visibility.Hidden;
            // Clearing the selection empties tbDate, which later makes the parse in buAccept_Click
            // throw a FormatException.
            if (this.Calendar1.SelectedDate == null)
            {
                this.tbDate.Text = "";
                return;
            }
            // The selected date is written as text in the current culture, parsed back, then
            // rebuilt as dd/MM/yyyy to match the es-AR parse in buAccept_Click. For example, day 5
            // of month 3 becomes "05/03/" followed by the four-digit year.
            this.tbDate.Text = this.Calendar1.SelectedDate.ToString();
            DateTime dxtoday = System.Convert.ToDateTime(this.tbDate.Text);
            this.tbDate.Text = (dxtoday.Day.ToString().PadLeft(2, '0') + "/" +
                                    dxtoday.Month.ToString().PadLeft(2, '0') + "/" +
                                    dxtoday.Year.ToString());
        }

        private void buAccept_Click(object sender, RoutedEventArgs e)
        {
            this.Calendar1.Visibility = Visibility.Hidden;
            this.lbProcessTitle.Visibility = Visibility.Visible;
            string lcProcess = "";
            // The LIKE pattern picks audit codes containing SIGN or CERT. If neither option is
            // checked, the pattern stays empty, which matches only empty codes.
            if (this.rbSign.IsChecked.Value) {
                lcProcess = "%SIGN%";
                this.lbProcessTitle.Content = "Procesos de Firmas realizados desde " + this.tbDate.Text; 
            }
            if (this.rbCert.IsChecked.Value) {
                lcProcess = "%CERT%";
                this.lbProcessTitle.Content = "Procesos con Certificados realizados desde " + this.tbDate.Text; 
            }

            try
            {
                this.lbMsg.Content = "";

                // Create my custom table for the grid
                DataTable table = new DataTable();
                if (table.Columns.Count == 0) {
                    DataColumn column;

                    // Create column 1.
                    column = new DataColumn("Fecha");
                    table.Columns.Add(column);
                    // Create column 2.
                    column = new DataColumn("Proceso");
                    table.Columns.Add(column);
                    // Create column 3.
                    column = new DataColumn("Usuario");
                    table.Columns.Add(column);
                    // Create column 4.
                    column = new DataColumn("Objeto");
                    table.Columns.Add(column);
                    // Create column 5.
                    column = new DataColumn("Documento");
                    table.Columns.Add(column);
                }
                    

                // Parameters keep the company, code pattern and start date out of the SQL text.
                // ORDER BY taDate returns the oldest rows first.
                this.strDB = "SELECT taDate, taAppCode, taUserName, taSubject, taDocument FROM cynovo_TrustAudit WHERE taCompany = @taCompany AND taAppCode LIKE @taAppCode AND taDate >= @taDate ORDER BY taDate";
                this.cmd = new cmDB_app();
                this.Cant_Param = 3;
                this.Str_Param[0] = "@taAppCode";
                this.Obj_Param[0] = lcProcess;
                this.Str_Param[1] = "@taDate";
                // The date text is read as day/month/year under es-AR, matching what DateChanged
                // writes. Empty or malformed text throws FormatException, which the catch below
                // turns into a date message.
                this.Obj_Param[1] = System.Convert.ToDateTime(this.tbDate.Text, new System.Globalization.CultureInfo("es-AR"));
                this.Str_Param[2] = "@taCompany";
                this.Obj_Param[2] = acpCompany;

                this.dsDB = this.cmd.dba_DataSet_Param(this.acpConnStr, this.strDB, this.Cant_Param, this.Str_Param, this.Obj_Param);
                // cmd.Cant, set by dba_DataSet_Param, is used as the number of rows to read from
                // Tables[0]. Zero takes the no-records branch.
                if (this.cmd.Cant > 0)
                {
                    for (int i = 0; i < this.cmd.Cant; i++)
                    {
                        DataRow row;
                        row = table.NewRow();
                        // taDate goes through its string form and back to DateTime, then is stored
                        // as text in the Fecha column.
                        row["Fecha"] = System.Convert.ToDateTime(this.dsDB.Tables[0].Rows[i]["taDate"].ToString());
                        row["Proceso"] = this.dsDB.Tables[0].Rows[i]["taAppCode"].ToString();
                        row["Usuario"] = this.dsDB.Tables[0].Rows[i]["taUserName"].ToString();
                        row["Objeto"] = this.dsDB.Tables[0].Rows[i]["taSubject"].ToString();
                        row["Documento"] = this.dsDB.Tables[0].Rows[i]["taDocument"].ToString();
                        table.Rows.Add(row);
                    }
                    // Grid columns are added only the first time rows are shown, so later results
                    // reuse them instead of duplicating them. Each column binds by name to one
                    // table column.
                    if (this.dgAuditSign.Columns.Count == 0) { 
                        DataGridTextColumn taDate = new DataGridTextColumn();
                        taDate.Header = "Fecha";
                        taDate.Binding = new Binding("Fecha");
                        taDate.Width = 150;
                        this.dgAuditSign.Columns.Add(taDate);
                        DataGridTextColumn taApp = new DataGridTextColumn();
                        taApp.Header = "Proceso";
                        taApp.Binding = new Binding("Proceso");
                        taApp.Width = 80;
                        this.dgAuditSign.Columns.Add(taApp);
                        DataGridTextColumn taUser = new DataGridTextColumn();
                        taUser.Header = "Usuario";
                        taUser.Binding = new Binding("Usuario");
                        taUser.Width = 80;
                        this.dgAuditSign.Columns.Add(taUser);
                        DataGridTextColumn taSubject = new DataGridTextColumn();
                        taSubject.Header = "Objeto";
                        taSubject.Binding = new Binding("Objeto");
                        taSubject.Width = 180;
                        this.dgAuditSign.Columns.Add(taSubject);
                        DataGridTextColumn taDocument = new DataGridTextColumn();
                        taDocument.Header = "Documento";
                        taDocument.Binding = new Binding("Documento");
                        taDocument.Width = 180;
                        this.dgAuditSign.Columns.Add(taDocument);
                    }

                    // The table reaches the grid through DataContext rather than ItemsSource.
                    this.dgAuditSign.DataContext = table;
                    this.dgAuditSign.Visibility = Visibility.Visible;
                    
                    // Once a result is shown, Accept is hidden and Cancel moves into its place,
                    // leaving Cancel as the way off the page.
                    this.buAccept.Visibility = Visibility.Hidden;
                    Canvas.SetLeft(this.buCancel, 493);
                }
                else
                {
                    this.lbProcessTitle.Visibility = Visibility.Hidden;
                    this.dgAuditSign.Visibility = Visibility.Hidden;
                    this.lbMsg.Visibility = Visibility.Visible;
                    this.lbMsg.Foreground = System.Windows.Media.Brushes.Red;
                    this.lbMsg.Content = "No hay registros para esta selección";
                }
            }
            catch (Exception ex)
            {
                this.lbProcessTitle.Visibility = Visibility.Hidden;
                this.Calendar1.Visibility = Visibility.Visible;
                this.lbMsg.Visibility = Visibility.Visible;
                this.lbMsg.Foreground = System.Windows.Media.Brushes.Red;
                // Every failure brings the calendar back. A FormatException from the date parse
                // gets a dedicated message, and any other exception shows its own text.
                this.lbMsg.Content = ex is FormatException ? "Debe colocar una fecha válida" : "ERROR. " + ex.Message;
            }
        }

        public void gfOut(object sender, RoutedEventArgs e)
        {
            // Ends the whole application, not just this page.
            System.Windows.Application.Current.Shutdown();
        }

        private void buCancel_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            // Uses the page's NavigationService, which exists only while the page is hosted in a
            // navigation container.
            Uri uri = new Uri("Page_Principal.xaml", UriKind.Relative);
            this.NavigationService.Navigate(uri);
        }


    }
}
