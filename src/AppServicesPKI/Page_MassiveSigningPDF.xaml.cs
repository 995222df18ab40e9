/*
 * Implements a WPF page that signs every PDF in a chosen folder with one certificate, on a
 * BackgroundWorker so the page stays responsive. The sign button checks the folders and naming
 * options, then copies every control value the job needs into fields before starting the worker,
 * because the worker thread does not read the controls. The worker looks up a certificate in the
 * chosen store, then signs the files one by one and stores the success count. When the worker
 * finishes, the page shows that count and writes one audit row through cmInsertElement_app. If no
 * certificate was obtained, it returns to the main page instead.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using Microsoft.Win32;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;

namespace appServicesPKI
{
    /// <summary>
    /// Lógica de interacción para Page_MassiveSigningPDF.xaml
    /// </summary>
    public partial class Page_MassiveSigningPDF : System.Windows.Controls.Page
    {
        public string[] Str_Param = new string[60];
        public object[] Obj_Param = new object[60];
        public int Cant_Param = 0;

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
        public string StoreCert;
        public bool wSelectedCert = false;
        public string signIssuer;

        // Variables Pantalla Firma Masiva
        public System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
        public string sfilePathSigned;
        public bool sOtherDirectory = false;
        public bool sSignedNamePDF = false;
        public int Cant_Firmados = 0;
        public string DirSelected;
        public string wFormatPlace;
        public string wReason;
        public string wLocation;
        public int PageWhereSign = 0;

        public string acpCompany;

        public bool CargaDDL = false;
        public string FileSigned;
        public OpenFileDialog openPicker;
        public string wfilePathSigned;

        /// <summary>
        /// Reads the session values from Application.Current.Properties, so these keys must be set
        /// before the page is created.
        /// </summary>
        public Page_MassiveSigningPDF()
        {
            InitializeComponent();
            lbLoginName.Content = (string)System.Windows.Application.Current.Properties["acpLoginName"];
            lbLoginUserName.Content = (string)System.Windows.Application.Current.Properties["acpLoginUserName"];
            lbdbAccess.Content = (string)System.Windows.Application.Current.Properties["acpDataBase"];
            acpSiteURL = (string)System.Windows.Application.Current.Properties["acpSiteURL"];
            acpConnStr = (string)System.Windows.Application.Current.Properties["acpConnStr"];
            acpVersion = (string)System.Windows.Application.Current.Properties["acpVersion"];
            this.acpCompany = (string)System.Windows.Application.Current.Properties["acpCompanyCode"];

            System.Windows.Media.Imaging.BitmapImage logo = new System.Windows.Media.Imaging.BitmapImage();
            logo.BeginInit();
            // The logo URI is acpSiteURL with the file name appended directly, so the site URL
            // must be absolute and end with a separator, or the Uri constructor throws.
            logo.UriSource = new Uri(acpSiteURL + "LogoClienteServices.png", UriKind.Absolute);
            logo.EndInit();
            ImageClient.Source = logo;
            lbVersion.Content = acpVersion;
            CargaDDL = false;
            InitializeVariable();
        }

        #region SIGN_MASSIVE_PDF

        /// <summary>
        /// Resets the folder boxes and status labels and checks both the same-name and
        /// same-directory options. Pressing sign with those defaults is rejected by buSign_Click
        /// until one option is changed.
        /// </summary>
        void InitializeVariable()
        {
            // PESTAÑA FIRMA MASIVA
            lbMsg.Visibility = Visibility.Collapsed;
            tbSignMassiveDir.Text = "";
            filePathSigned.Text = "";

            lbMsg.Visibility = Visibility.Collapsed;
            lbProcessMessage.Visibility = Visibility.Collapsed;
            buEndCancel.Visibility = Visibility.Collapsed;
            lbFirTxt.Visibility = Visibility.Collapsed;
            lbFirVal.Visibility = Visibility.Collapsed;
            SameNamePDF.IsChecked = true;
            SameDirectory.IsChecked = true;
        }

        private void buSignMassiveDir_Click(object sender, System.EventArgs e)
        {
            var folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderDialog.ShowDialog();
            // A cancelled or blank selection leaves the previously entered path untouched.
            if (!String.IsNullOrWhiteSpace(folderDialog.SelectedPath))
            {
                tbSignMassiveDir.Text = folderDialog.SelectedPath;
            }
        }

        private void buPathSignedPDF_Click(object sender, System.EventArgs e)
        {
            var folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderDialog.ShowDialog();
            // Same rule as the source folder picker: only a non-blank selection replaces the
            // output path.
            if (!String.IsNullOrWhiteSpace(folderDialog.SelectedPath))
            {
                filePathSigned.Text = folderDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Validates the input and, when it passes, snapshots the options into fields and starts
        /// the worker. Every failed check shows a message in lbMsg and returns without starting
        /// anything.
        /// </summary>
        private void buSign_Click(object sender, RoutedEventArgs e)
        {
            lbMsg.Visibility = Visibility.Collapsed;

            if (tbSignMassiveDir.Text == "")
            {
                lbMsg.Visibility = Visibility.Visible;
                lbMsg.Content = "Debe completar la ruta al directorio de documentos a firmar.";
                return;
            }

            DirectoryInfo directory = new DirectoryInfo(tbSignMassiveDir.Text);
            if (!(directory.Exists))
            {
                lbMsg.Visibility = Visibility.Visible;
                lbMsg.Content = "No existe el directorio seleccionado.";
                return;
            }

            // The scan only confirms that at least one PDF exists. The extension test is
            // case-sensitive, so only ".PDF" and ".pdf" count here and a name ending in ".Pdf"
            // does not.
            FileInfo[] files = directory.GetFiles("*.*");
            bool exists_pdf_files = false;
            foreach (FileInfo filen in files)
            {
                if (filen.Extension == ".PDF" | filen.Extension == ".pdf")
                {
                    exists_pdf_files = true;
                }
            }
            if (!exists_pdf_files)
            {
                lbMsg.Visibility = Visibility.Visible;
                lbMsg.Content = "No hay documentos PDF en el directorio seleccionado.";
                return;
            }

            // oPath becomes true only for a destination that can be used. Keeping the same name in
            // the same folder is refused, because that would target the source file itself.
            bool oPath = false;
            if (SameNamePDF.IsChecked.Value & SameDirectory.IsChecked.Value)
            {
                lbMsg.Content = "Si el nombre es el mismo, debe elegir otro directorio de destino";
                lbMsg.Foreground = System.Windows.Media.Brushes.Red;
                lbMsg.Visibility = Visibility.Visible;
            }
            else if (OtherDirectory.IsChecked.Value)
            {
                if (filePathSigned.Text != "")
                {
                    DirectoryInfo dir = new DirectoryInfo(filePathSigned.Text);
                    if (!(dir.Exists))
                    {
                        lbMsg.Content = "No existe el directorio especificado";
                        lbMsg.Foreground = System.Windows.Media.Brushes.Red;
                        lbMsg.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        this.wfilePathSigned = filePathSigned.Text;
                        oPath = true;
                    }
                }
                else
                {
                    lbMsg.Content = "Debe especificar un directorio de salida";
                    lbMsg.Foreground = System.Windows.Media.Brushes.Red;
                    lbMsg.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // This branch covers the same directory with a renamed output, which needs no
                // extra folder check.
                oPath = true;
            }

            if (oPath)
            {
                // Each radio button maps to a placement code passed unchanged to SignHashed. If
                // none is checked, wFormatPlace keeps its previous value, which is null on the
                // first run.
                if ((bool)rbLocation1.IsChecked) { this.wFormatPlace = "A4TL"; }
                if ((bool)rbLocation2.IsChecked) { this.wFormatPlace = "A4TR"; }
                if ((bool)rbLocation3.IsChecked) { this.wFormatPlace = "A4BL"; }
                if ((bool)rbLocation4.IsChecked) { this.wFormatPlace = "A4BR"; }

                // The store name chosen here ("User" or "Local") is what worker_DoWork later
                // passes to Seek_Certificate.
                StoreCert = "User";
                if (StoreLocalPDF.IsChecked.Value)
                {
                    StoreCert = "Local";
                }
                // WPF controls can only be read on the thread that owns them, so these values are
                // copied into fields for SignNow to use on the worker thread.
                this.sfilePathSigned = filePathSigned.Text;
                this.sOtherDirectory = OtherDirectory.IsChecked.Value;
                this.sSignedNamePDF = SignedNamePDF.IsChecked.Value;
                this.DirSelected = tbSignMassiveDir.Text;
                // Métodos background worker

                lbProcessMessage.Visibility = Visibility.Visible;
                lbProcessMessage.Content = "";

                this.wReason = tbReason.Text;
                this.wLocation = tbLocation.Text;
                try
                {
                    // Any text that does not convert, including an empty box, makes the signature
                    // go on page 1.
                    this.PageWhereSign = Convert.ToInt32(tbWhereSign.Text);
                }
                catch (Exception)
                {
                    this.PageWhereSign = 1;
                }

                // The progress and completion handlers are attached before RunWorkerAsync so that
                // they receive the first events. Progress reporting must be enabled, or
                // ReportProgress in SignNow throws, and that exception is caught there.
                worker.WorkerReportsProgress = true;
                worker.DoWork += new DoWorkEventHandler(worker_DoWork);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
                worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);

                worker.RunWorkerAsync();

                // Hiding both buttons keeps the user from starting a second run or leaving the
                // page while the worker is busy.
                buSign.Visibility = Visibility.Collapsed;
                buCancel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Runs on the worker thread. Seek_Certificate reports success by setting msgError to "OK".
        /// Only then is the issuer recorded and signing started. wSelectedCert tells the completion
        /// handler which of the two paths ran.
        /// </summary>
        public void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            SeekerCert seeker = new SeekerCert();
            X509Certificate2 certSelected;
            string msgError;

            seeker.Seek_Certificate("", "", this.StoreCert, false, out certSelected, out msgError);
            if (msgError == "OK")
            {
                wSelectedCert = true;
                this.signIssuer = certSelected.Issuer;
                SignNow(certSelected);
            }
            else
            {
                wSelectedCert = false;
                MessageBox.Show(msgError);
            }
        }



        /// <summary>
        /// Raised on the UI thread, so it can update the label directly. e.UserState carries the
        /// text that SignNow passes with each percentage.
        /// </summary>
        public void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            lbProcessMessage.Content = "Completado " + e.ProgressPercentage.ToString() + "% " + e.UserState;
        }
        /// <summary>
        /// Runs on the UI thread after DoWork returns. The audit insert is attempted first and its
        /// errors are shown without stopping the status update that follows.
        /// </summary>
        public void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (wSelectedCert == true)
            {
                // Registra operación en bitácora
                try
                {
                    this.lbProcessMessage.Content = "";

                    // Hour and minute are not zero-padded, so 9:05 is written as "9:5", while
                    // month and day are padded to two digits.
                    string cDate = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString().PadLeft(2, '0') + DateTime.Now.Day.ToString().PadLeft(2, '0') + " " + DateTime.Now.Hour.ToString() + ":" + DateTime.Now.Minute.ToString();
                    // The end date is today plus five years, in yyyyMMdd form.
                    DateTime xyear = DateTime.Now.AddYears(5);
                    string endDate = xyear.Year.ToString() + xyear.Month.ToString().PadLeft(2, '0') + xyear.Day.ToString().PadLeft(2, '0');

                    lbFirTxt.Visibility = Visibility.Visible;
                    lbFirVal.Visibility = Visibility.Visible;
                    lbFirVal.Content = this.Cant_Firmados.ToString();
                    buEndCancel.Visibility = Visibility.Visible;

                    object[] parameters = new object[9];
                    parameters[0] = this.acpCompany;
                    parameters[1] = cDate;
                    parameters[2] = "SIGN_MPDF";
                    parameters[3] = "A";
                    parameters[4] = lbLoginName.Content;
                    // The issuer is cut to at most 25 characters for slot 5 and 50 for slot 7. A
                    // 60-character issuer gives its first 25 and first 50 characters.
                    if (this.signIssuer.Length <= 25)
                    {
                        parameters[5] = this.signIssuer;
                    }
                    else
                    {
                        parameters[5] = this.signIssuer.Substring(0, 25);
                    }
                    parameters[6] = endDate;
                    if (this.signIssuer.Length <= 50)
                    {
                        parameters[7] = this.signIssuer;
                    }
                    else
                    {
                        parameters[7] = this.signIssuer.Substring(0, 50);
                    }
                    parameters[8] = "Firma Masiva Documentos PDF";
                    cmInsertElement_app cmI = new cmInsertElement_app();
                    // Nine values go in, with 9 given as the parameter count, so the array length
                    // and this count must change together.
                    cmI.Insert_Element(acpConnStr, parameters, "cynovo_TrustAudit", 9);
                }
                catch (Exception err)
                {
                    MessageBox.Show("ERROR. " + err.Message);
                }
                if (e.Cancelled == true)
                {
                    lbProcessMessage.Foreground = System.Windows.Media.Brushes.Red;
                    lbProcessMessage.Content = "Proceso Cancelado";
                }
                else if (!(e.Error == null))
                {
                    lbProcessMessage.Foreground = System.Windows.Media.Brushes.Red;
                    lbProcessMessage.Content = ("Excepción en el hilo de trabajo: " + e.Error.ToString());
                }
                else
                {
                    // DoWork never sets e.Result, so nothing is appended to the success text.
                    this.lbProcessMessage.Content = "Proceso Completado Correctamente" + e.Result;
                }

            }
            else
            {
                // No certificate was selected, so nothing was signed and the page returns to the
                // main page.
                buCancel_Click(null, null);
            }
        }


        /// <summary>
        /// Signs each PDF in DirSelected in turn with certSelected. A failure on one file is shown
        /// in a message box and the loop goes on to the next file, so one bad document does not
        /// stop the batch.
        /// </summary>
        private void SignNow(X509Certificate2 certSelected)
        {
            string destFile;
            int percent;

            string dirToSign = this.DirSelected;    // Path to source PDF files
            DirectoryInfo di = new DirectoryInfo(dirToSign);
            // When the folder has no matching files the loop body never runs, so the division
            // below never sees a zero totalFiles.
            int totalFiles = di.GetFiles("*.PDF").Length;
            FileInfo[] files = di.GetFiles("*.PDF");
            int processCount = 0;
            int signedCount = 0;
            foreach (FileInfo file in files)
            {
                processCount += 1;
                try
                {
                    // Integer percentage of files started so far. The third of eight files gives
                    // 300 / 8 = 37.
                    percent = (processCount * 100) / totalFiles;
                    worker.ReportProgress(percent, "Firmando los documentos");
                }
                catch { }

                // The original name is captured outside the try so that both error messages can
                // show which file failed.
                string nameOrigFile = file.Name;
                try
                {
                    int fileNameLen = file.Name.Length;
                    string srcFile;
                    string nameSignedFile = "";
                    string dirAttach = "";
                    if (this.sSignedNamePDF)
                    {
                        // Drops the last four characters, the extension, and adds the suffix, so
                        // "informe.pdf" becomes "informe_Signed.PDF".
                        nameSignedFile = file.Name.Remove((fileNameLen - 4), 4) + "_Signed.PDF";
                    }
                    else
                    {
                        nameSignedFile = file.Name;
                    }
                    if (this.sOtherDirectory)
                    {
                        // wfilePathSigned is set only when buSign_Click has confirmed that the
                        // other output folder exists.
                        dirAttach = this.wfilePathSigned;
                    }
                    else
                    {
                        dirAttach = this.DirSelected;
                    }
                    // Firma el documento
                    srcFile = this.DirSelected + "\\" + nameOrigFile;
                    destFile = dirAttach + "\\" + nameSignedFile;
                    DeskTopSignerPDF signPDF = new DeskTopSignerPDF();

                    // SignHashed returns "OK" on success. Any other string is treated as an error
                    // hint and shown to the user. The page number, reason, location and placement
                    // come from the fields filled before the worker started.
                    string rs = signPDF.SignHashed(srcFile, destFile, certSelected, "", "", this.wReason, this.wLocation, this.wFormatPlace, "", "S/TSA", this.PageWhereSign, 0, 0, 0, 0);
                    if (rs != "OK")
                    {
                        MessageBox.Show("Problemas firmando: " + nameOrigFile + ". Pista del error: " + rs, "PKI FIRMA MASIVA");
                    }
                    else
                    {
                        signedCount += 1;
                    }
                }
                catch (Exception er)
                {
                    MessageBox.Show("Problemas firmando: " + nameOrigFile + ". Pista del error: " + er.ToString(), "PKI FIRMA MASIVA");
                }
            }
            // The count is read by worker_RunWorkerCompleted to show how many files were signed.
            // Files that failed are not included.
            this.Cant_Firmados = signedCount;

        }

        // BOTÓN SALIR
        public void gfOut(object sender, RoutedEventArgs e)
        {
            // Ends the whole application, not just this page.
            System.Windows.Application.Current.Shutdown();
        }


        #endregion

        #region COMMON_BUTTONS
        private void buCancel_Click(object sender, RoutedEventArgs e)
        {
            // Returns to the main page through the hosting frame's NavigationService.
            // worker_RunWorkerCompleted also calls this, with null arguments, when no certificate
            // was chosen.
            Uri oUri = new Uri("Page_Principal.xaml", UriKind.Relative);
            NavigationService.Navigate(oUri);
        }

        private void buExit_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }


        #endregion
    }
}
