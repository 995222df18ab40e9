/*
 * Creates a trusted-group certificate from a code name, CUIT and mail entered on the page, and
 * records it in the database. The click handler runs a chain of checks, each of which shows a red
 * message and returns early. It then runs makecert.exe elevated through cmd.exe and waits for that
 * command's redirected output to appear in a log file. If the log contains none of a few failure
 * words, the handler writes two audit rows (CERT_GROUP status A, SIGN_DEAL status P), finds the
 * new certificate's serial number, and replaces the company's parameter 700 rows in secParam.
 * Every database call reuses the shared Str_Param/Obj_Param arrays and Cant_Param.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace appServicesPKI
{
  public partial class Page_CreateTrustedGroup : System.Windows.Controls.Page
  {
    /// <summary>
    /// Number of leading entries in Str_Param/Obj_Param that the next cmDB_app call reads.
    /// </summary>
    public int Cant_Param;
    public string strDB;
    public System.Data.DataSet dsDB;
    public cmDB_app cmd;

    /// <summary>
    /// Parallel arrays in which the name at index i goes with the value at index i. Slots are
    /// overwritten per query, so stale entries beyond Cant_Param stay in place.
    /// </summary>
    public string[] Str_Param = new string[60];
    public Object[] Obj_Param = new Object[60];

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

    /// <summary>
    /// The four fields below hold the result of searching the Root store for the certificate just
    /// created.
    /// </summary>
    public X509Certificate2 certSelected;
    public bool CertificateFound;
    public int kFound;
    /// <summary>
    /// One row per certificate in the store, with the Subject string in column 0.
    /// </summary>
    public string[,] Data_Table;
    public X509Certificate2Collection collection;

    public Page_CreateTrustedGroup()
    {
      InitializeComponent();
      // Session values are cast from Application.Current.Properties, so a missing key yields null.
      this.lbLoginName.Content = (String)System.Windows.Application.Current.Properties["acpLoginName"];
      this.lbLoginUserName.Content = (String)System.Windows.Application.Current.Properties["acpLoginUserName"];
      this.lbdbAccess.Content = (String)System.Windows.Application.Current.Properties["acpDataBase"];
      acpSiteURL = (String)System.Windows.Application.Current.Properties["acpSiteURL"];
      acpConnStr = (String)System.Windows.Application.Current.Properties["acpConnStr"];
      acpVersion = (String)System.Windows.Application.Current.Properties["acpVersion"];
      acpCompany = (String)System.Windows.Application.Current.Properties["acpCompanyCode"];

      BitmapImage ClientImageLogo = new BitmapImage();
      ClientImageLogo.BeginInit();
      // The logo URI is the site URL with the file name appended, so acpSiteURL must be absolute
      // and already end with a separator, or the Uri constructor throws.
      ClientImageLogo.UriSource = new Uri(acpSiteURL + "LogoClienteServices.png", UriKind.Absolute);
      ClientImageLogo.EndInit();
      this.ImageClient.Source = ClientImageLogo;
      this.lbVersion.Content = acpVersion;

      CargaDDL = false;

      InitializeVariable();

    }

    /// <summary>
    /// Hides the message label and clears the code name and description boxes.
    /// </summary>
    private void InitializeVariable()
    {
      lbMsg.Visibility = Visibility.Hidden;
      lbMsg.Content = "";
      tbNewGC.Text = "";
      tbNewDescription.Text = "";

    }
    /// <summary>
    /// Checks run in a fixed order and the first failure stops the handler, so no process or
    /// database write happens until every check passes.
    /// </summary>
    private void buCreate_Click(object sender, RoutedEventArgs e)
    {

      string sCaracteres = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
      Boolean CharsOK = true;
      // Each character must be a letter or digit, so "Grupo_1" fails at '_'. Empty text passes
      // because the loop never runs.
      for (int k = 0; k < tbNewGC.Text.Length; k++)
      {
        if (sCaracteres.Contains(tbNewGC.Text.Substring(k, 1)) == false) { CharsOK = false; }
      }
      if (CharsOK == false)
      {
        lbMsg.Foreground = System.Windows.Media.Brushes.Red;
        lbMsg.Visibility = Visibility.Visible;
        lbMsg.Content = "El Nombre Código sólo puede contener letras y números";

        return;
      }

      // Any audit row for this company whose taSubject equals the entered code and whose taAppCode
      // is CERT_GROUP blocks creation as a duplicate.
      strDB = "SELECT * FROM cynovo_TrustAudit " +
              "WHERE taSubject = @taCertificateAuthority " +
              "AND taCompany = @taCompany " +
              "AND taAppCode = 'CERT_GROUP'";

      cmd = new cmDB_app();

      Cant_Param = 2;
      Str_Param[0] = "@taCertificateAuthority";
      Obj_Param[0] = tbNewGC.Text;
      Str_Param[1] = "@taCompany";
      Obj_Param[1] = acpCompany;

      dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

      // Assumes the call returns at least one table. A non-zero row count means the code is
      // already taken.
      if (dsDB.Tables[0].Rows.Count != 0)
      {
        lbMsg.Foreground = System.Windows.Media.Brushes.Red;
        lbMsg.Visibility = Visibility.Visible;
        lbMsg.Content = "Ya existe un Grupo de Confianza con el mismo Nombre Código";

        return;
      }

      if (tbNewGC.Text.Trim().Contains(" "))
      {
        lbMsg.Foreground = System.Windows.Media.Brushes.Red;
        lbMsg.Visibility = Visibility.Visible;
        lbMsg.Content = "El Nombre Código no puede contener blancos intermedios";

        return;
      }

      // The single '|' evaluates both lengths. 50 characters is also the cap used when truncating
      // the audit values below.
      if ((tbNewGC.Text.Length > 50 | tbNewDescription.Text.Length > 50))
      {
        lbMsg.Foreground = System.Windows.Media.Brushes.Red;
        lbMsg.Visibility = Visibility.Visible;
        lbMsg.Content = "El Nombre Código o la Descripción superan el máximo permitido";

        return;
      }

      if ((tbCUIT.Text == "" | tbMail.Text == ""))
      {
        lbMsg.Foreground = System.Windows.Media.Brushes.Red;
        lbMsg.Visibility = Visibility.Visible;
        lbMsg.Content = "CUIT y correo son datos obligatorios";

        return;
      }

      // This is only a minimal shape check: "a@b." passes because an '@' and a '.' anywhere are
      // enough.
      if ((tbMail.Text.Contains("@")==false | tbMail.Text.Contains(".") == false))
      {
        lbMsg.Foreground = System.Windows.Media.Brushes.Red;
        lbMsg.Visibility = Visibility.Visible;
        lbMsg.Content = "La sintaxis del correo electrónico no es correcta";

        return;
      }

      // CUIT and mail are pasted into a cmd.exe command line, where the quote, &, |, <, >, ^ and %
      // characters have shell meaning. Rejecting them keeps the command intact.
      char[] sEspeciales = "\"&|<>^%".ToCharArray();
      if ((tbCUIT.Text.IndexOfAny(sEspeciales) >= 0 | tbMail.Text.IndexOfAny(sEspeciales) >= 0))
      {
        lbMsg.Foreground = System.Windows.Media.Brushes.Red;
        lbMsg.Visibility = Visibility.Visible;
        lbMsg.Content = "CUIT y correo no pueden contener comillas ni los caracteres & | < > ^ %";

        return;
      }

      // If neither radio button is checked, typeStore stays empty and -sr gets no value.
      var typeStore = "";
      if (rb_gcStoreUser.IsChecked.Value == true) { typeStore="CurrentUser"; }
      if (rb_gcStoreLocal.IsChecked.Value == true) { typeStore = "LocalMachine"; }

      //************************************************
      //                         Crea el Certificado
      //*************************************************
      try
      {
        // The previous log is deleted so that the wait loop below only sees output from this run.
        // A failure to delete is only reported, and the handler goes on.
        System.IO.FileInfo f = new System.IO.FileInfo(@"c:\MQ_CynoVo\CreateCert.log");
        if (f.Exists) { f.Delete(); }
      }
      catch (Exception ex)
      {
        MessageBox.Show("Hay problemas con el control LOG. " + ex.Message);
      }
      
      string NombreCN = tbNewGC.Text;
      string NumeroSERIALNumber = tbCUIT.Text;
      string ElOU = "Certificado para Grupo de Confianza";
      string ELMAIL = tbMail.Text;
      string ELPAIS = "AR";
      // The quotes around the subject keep it as one argument. For code "GC1" and CUIT "123" the
      // subject is CN=GC1, SERIALNUMBER=CUIT 123, OU=..., E=..., C=AR.
      string SubjectCertificado = " \"CN="+ NombreCN + ", SERIALNUMBER=CUIT "+ NumeroSERIALNumber + ", OU=" + ElOU + ", E=" + ELMAIL + ", C=" + ELPAIS+"\" ";
      // makecert switches: exportable private key, store "root" at the chosen location, exchange
      // key, 96 months of validity, SHA-256, a 2048-bit key, and -r for a self-signed certificate.
      // The trailing CUIT becomes makecert's positional output-file argument.
      string sObjetos = " -pe -ss root -sr "+ typeStore + " -sky exchange -m 96 -a sha256 -len 2048 -r "+NumeroSERIALNumber ;
      // The "> log" redirection only works because the whole command is run by cmd.exe /c.
      string Argumentos = "-n " + SubjectCertificado + sObjetos + " > c:\\MQ_CynoVo\\CreateCert.log";
     
      Boolean FilesOK = true;
      Process procCert = null;
      string Executable = "C:\\MQ_CynoVo\\makecert.exe "+Argumentos;

      var processInfo = new ProcessStartInfo("cmd.exe", "/c " + Executable);
      processInfo.WindowStyle = ProcessWindowStyle.Hidden;
      // Verb "runas" requests elevation and takes effect only with UseShellExecute true. Elevation
      // is what allows writing to a machine-level root store.
      processInfo.UseShellExecute = true;
      processInfo.Verb = "runas";
      try { procCert = Process.Start(processInfo); }
      catch (System.ComponentModel.Win32Exception w)
      {
        // That means the user clicked Cancel.
        MessageBox.Show(w.Message);
        FilesOK = false;
      }

      // Polls until the log can be read, or until makecert has exited without creating the log. A
      // failed start skips the loop entirely because FilesOK is already false.
      Boolean SalirLoop = false;
      while (SalirLoop == false && FilesOK)
      {
        // Solo para aguardar hasta que exista el log.
        try
        {
          // Reading succeeds as soon as the file exists and can be opened. A missing or locked
          // file throws and keeps the loop spinning.
          System.IO.File.ReadAllText(@"c:\MQ_CynoVo\CreateCert.log");
          SalirLoop = true;
        }
        catch (Exception ex)
        {
          // makecert terminó sin dejar el log (p. ej. no existe c:\MQ_CynoVo): no se espera más
          if (procCert != null && procCert.HasExited && !System.IO.File.Exists(@"c:\MQ_CynoVo\CreateCert.log"))
          {
            MessageBox.Show(ex.Message);
            FilesOK = false;
          }
        }
      }

      if (FilesOK)
      {
        try
        {
          StreamReader LocalFile1 = new StreamReader(@"c:\MQ_CynoVo\CreateCert.log");
          string Mensaje = LocalFile1.ReadToEnd();
          LocalFile1.Close();

          // Success is judged only by the absence of these substrings in the log, so an empty log
          // counts as success.
          if (Mensaje.Contains("lost") | Mensaje.Contains("Failed") | Mensaje.Contains("cannot") | Mensaje.Contains("No file matching") | Mensaje.Contains("Error"))
          {
            MessageBox.Show("Se han detectado problemas. Mensaje de Error: " + Mensaje, "Grupo de Confianza");
            lbMsg.Content = "El proceso finalizó en forma anómala";
            lbMsg.Foreground = System.Windows.Media.Brushes.Red;
            lbMsg.Visibility = Visibility.Visible;
            // Both outcomes hide Create and move Cancel, leaving only navigation back.
            buCreate.Visibility = Visibility.Hidden;
            Canvas.SetLeft(buCancel, 484);
          }
          else
          {
            MessageBox.Show("El proceso de creación del certificado finalizó correctamente." , "Grupo de Confianza");
            lbMsg.Content = "El proceso finalizó en forma correcta. Debe firmar el acuerdo de Suscripción";
            lbMsg.Foreground = System.Windows.Media.Brushes.Green;
            lbMsg.Visibility = Visibility.Visible;
            Canvas.SetLeft(buCancel, 484);
            buCreate.Visibility = Visibility.Hidden;
            //***********************************************************************************************
            //                               Grabar Auditoría Tabla cynovo_TrustAudit
            //*********************************************************************************************** 
            try
            { 
              // Produces yyyyMMdd followed by an unpadded hour and minute, so 9:05 is written as
              // "9:5".
              var FechaAUD = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString().PadLeft(2, '0') + DateTime.Now.Day.ToString().PadLeft(2, '0') + " " + DateTime.Now.Hour.ToString() + ":" + DateTime.Now.Minute.ToString();
              var FechaMax = DateTime.Now.AddYears(10);
              // The maximum date is ten years ahead, written as date only in yyyyMMdd.
              var FechaMaximaAUD = FechaMax.Year.ToString() + FechaMax.Month.ToString().PadLeft(2, '0') + FechaMax.Day.ToString().PadLeft(2, '0');

              // Nine positional values are passed to Insert_Element with a count of 9. This first
              // row records the group itself as active (A).
              object[] Audit_Row = new object[9];
              Audit_Row[0] = acpCompany; // taCompany;
              Audit_Row[1] = FechaAUD; //@taDate;
              Audit_Row[2] = "CERT_GROUP"; //@taSubject;
              Audit_Row[3] = "A"; //@taStatus;
              Audit_Row[4] = lbLoginName.Content; //@taCertificateSignId;
              Audit_Row[5] = tbNewGC.Text; //@taCertificateAuthority;
              Audit_Row[6] = FechaMaximaAUD; //@taMaxDate;
              Audit_Row[7] = tbNewGC.Text; //@taExtendedKeyUsage;
              // Keeps the value at most 50 characters long.
              if (tbNewGC.Text.Length > 50) { Audit_Row[7] = tbNewGC.Text.Substring(0, 50); }
              Audit_Row[8] = tbNewDescription.Text;// taObservations;
              if (tbNewDescription.Text.Length > 50) { Audit_Row[8] = tbNewDescription.Text.Substring(0, 50); }

              cmInsertElement_app cmI = new cmInsertElement_app();
              cmI.Insert_Element(acpConnStr, Audit_Row, "cynovo_TrustAudit", 9);

              // Reads the current user's Root store to locate the certificate just added, by its
              // subject.
              X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
              store.Open(OpenFlags.ReadOnly);
              collection = store.Certificates;
              store.Close();

              Data_Table = new string[collection.Count, 1];
              foreach (X509Certificate2 x509 in collection)
              {
                Data_Table[collection.IndexOf(x509), 0] = x509.Subject;
              }

              kFound = 0;
              CertificateFound = false;
              // A certificate matches when some comma-separated subject part contains SERIALNUMBER
              // and ends with a space plus the CUIT, as in "SERIALNUMBER=CUIT 123". The loop does
              // not break, so the last match wins.
              for (int j = 0; j < collection.Count; j++)
              {
                try
                {
                  string[] SubjectParts = Data_Table[j, 0].Split(',');
                  for (int k = 0; k < SubjectParts.Length; k++)
                  {
                    if (SubjectParts[k].Contains("SERIALNUMBER") && SubjectParts[k].Trim().EndsWith(" " + NumeroSERIALNumber))
                    {
                      CertificateFound = true;                    
                      kFound = j;
                    }
                  }
                }
                catch (Exception)
                {
                }
              }

              // Stays empty if no certificate matched.
              var SerialNumber = "";
              if (CertificateFound)
              {
                // Builds a new X509Certificate2 from the handle of the matched certificate in the
                // collection. SerialNumber is read as a hex string.
                certSelected = new X509Certificate2(collection[kFound].Handle);
                SerialNumber = certSelected.SerialNumber;
              }
              
              //************************************************************************************************
              //                   Registra el acuerdo de suscripción pendiente
              //************************************************************************************************

              Audit_Row = new object[9];
              // The second row records the subscription agreement as pending (P), with the CUIT in
              // slot 4, the serial in slot 7 and the mail, cut to 50 characters, in slot 8.
              Audit_Row[0] = acpCompany; // taCompany;
              Audit_Row[1] = FechaAUD; //@taDate;
              Audit_Row[2] = "SIGN_DEAL"; //@taSubject;
              Audit_Row[3] = "P"; //@taStatus;
              Audit_Row[4] = tbCUIT.Text; //@taCertificateSignId;
              Audit_Row[5] = tbNewGC.Text; //@taCertificateAuthority;
              Audit_Row[6] = FechaMaximaAUD; //@taMaxDate;
              Audit_Row[7] = SerialNumber; //@taExtendedKeyUsage;
              if (tbNewGC.Text.Length > 50) { Audit_Row[7] = tbNewGC.Text.Substring(0, 50); }
              Audit_Row[8] = tbMail.Text;// taObservations;
              if (tbMail.Text.Length > 50) { Audit_Row[8] = tbMail.Text.Substring(0, 50); }

              cmI = new cmInsertElement_app();
              cmI.Insert_Element(acpConnStr, Audit_Row, "cynovo_TrustAudit", 9);



              //************************************************************************************************
              //                   Actualizar Tabla de Parámetros
              //************************************************************************************************
              strDB = "DELETE secParam WHERE idParam = @idParam AND idEmpresa = @idEmpresa";

              cmd = new cmDB_app();
              Cant_Param = 2;
              Str_Param[0] = "@idParam";
              Obj_Param[0] = 700;
              Str_Param[1] = "@idEmpresa";
              Obj_Param[1] = acpCompany;
              cmd.dba_NonQuery_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

              strDB = "INSERT INTO secParam " +
                        "(idEmpresa, idParam, idOrden, Nombre, Numerico, Texto, Fecha, Logico) VALUES (" +
                        "@idEmpresa, " +
                        "700, " +
                        "1" + ", " +
                        "'RS. Tipo Firma según Certificado', " +
                        "0, " +
                        "'ELECTRONICA', " +
                        "null, " +
                        "null)";

              cmd = new cmDB_app();
              Cant_Param = 1;
              Str_Param[0] = "@idEmpresa";
              Obj_Param[0] = acpCompany;
              // Row 1 stores the fixed text ELECTRONICA.
              cmd.dba_NonQuery_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

              strDB = "INSERT INTO secParam " +
                        "(idEmpresa, idParam, idOrden, Nombre, Numerico, Texto, Fecha, Logico) VALUES (" +
                        "@idEmpresa, " +
                        "700, " +
                        "2" + ", " +
                        "'RS. Nombre de la AC Raíz', " +
                        "0, " +
                        "@Texto, " +
                        "null, " +
                        "null)";

              // The cmd object and slot 0 (@idEmpresa) are still set from the previous insert, so
              // only slot 1 is filled for @Texto.
              Cant_Param = 2;
              Str_Param[1] = "@Texto";
              Obj_Param[1] = tbNewGC.Text;
              cmd.dba_NonQuery_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

            }
            catch (Exception ex)
            {
              // Any failure among the audit, store or parameter steps is reported here. Steps
              // already completed are not undone by this code.
              System.Windows.MessageBox.Show("Grabando Auditoría. Error: " + ex.Message);
            }
            //***********************************************************************************************
            //                               FIN - Grabar Auditoría Tabla cynovo_TrustAudit
            //***********************************************************************************************              
          }
        }
        catch (Exception ex)
        {
          // Covers errors while reading the log, including those raised by the nested audit block
          // before its own try.
          MessageBox.Show("Leyendo Log. Error: " + ex.Message);
        }
      }
      else
      {
        // Reached when the elevated start failed or makecert exited without leaving a log.
        lbMsg.Content = "El proceso finalizó en forma anómala";
        lbMsg.Foreground = System.Windows.Media.Brushes.Red;
        lbMsg.Visibility = Visibility.Visible;

      }
    }

    private void buExit_Click(object sender, RoutedEventArgs e)
    {
      // Exit ends the whole application, not just this page.
      System.Windows.Application.Current.Shutdown();
    }

    public void gfOut(Object sender, RoutedEventArgs e)
    {
      System.Windows.Application.Current.Shutdown();
    }

    private void buCancel_Click(object sender, RoutedEventArgs e)
    {
      // Cancel returns to the main page through this page's NavigationService.
      Uri PrincipalPage = new Uri("Page_Principal.xaml", UriKind.Relative);
      this.NavigationService.Navigate(PrincipalPage);    }
  }
}
