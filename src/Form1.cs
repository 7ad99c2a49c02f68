using System;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace CustomInstallAction
{
    /// <summary>
    /// Asks for the database server, login, password and database name, and whether the database
    /// is New or Existing. Install reads the answers through the properties below.
    /// </summary>
    public partial class Form1 : Form
    {
        private string customException = string.Empty;

        public Form1()
        {
            InitializeComponent();
        }

        public string ServerName
        {
            get { return txtServerName.Text; }
        }

        public string UserName
        {
            get { return txtUserName.Text; }
        }

        public string Password
        {
            get { return txtPassword.Text; }
        }

        public string DatabaseName
        {
            get { return txtDatabaseName.Text; }
        }

        public string DBCreationType
        {
            get { return rdbExisting.Checked ? "Existing" : "New"; }
        }

        /// <summary>
        /// "1" when the server or login given did not connect; Install then cancels setup.
        /// </summary>
        public string CustomException
        {
            get { return customException; }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // The same connection string that Install builds, without a database.
            string connectionString = @"Data Source=" + ServerName + ";user id=" + UserName + ";password=" + Password + ";";
            try
            {
                using (SqlConnection sqlConn = new SqlConnection(connectionString))
                {
                    sqlConn.Open();
                    sqlConn.Close();
                }
            }
            catch
            {
                customException = "1";
            }
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }
    }
}
