/*
 * Reads the LICNO and Licence app settings when constructed, decrypts the licence through
 * DataAccess and splits it into database name, password and expiry text. The database fields are
 * pushed into static DataAccess properties before the expiry is checked. checkvalidity calls
 * ValidateDate to turn the expiry into days remaining and shows message boxes for a missing
 * activation, an expired licence or one close to expiry. The outcome is exposed through IsValid.
 */
using System;
using FileDownloader.Logs;
using System.Windows.Forms;


namespace FileDownloader
{
    public class LicenceChecker
    {
        bool _IsValid;
        string licno, licence;
        /// <summary>
        /// Replaced by the Split result, so its length comes from the decrypted text, not from this
        /// initial size.
        /// </summary>
        string[] TokniseString = new string[4];

        public string Validity { get; set; }
        public bool IsValid
        {
            get { return _IsValid; }
            set
            {
                if (_IsValid != value)
                {
                    _IsValid = value;

                }

            }
        }
        public LicenceChecker()
        {
            // Starts true, and each rejecting branch below sets it false.
            IsValid = true;

            try
            {
                licno = System.Configuration.ConfigurationManager.AppSettings["LICNO"];

            }
            catch (Exception wex)
            {
                licno = string.Empty;
                LogWriter.WriteLog(wex);
            }
            try
            {
                licence = System.Configuration.ConfigurationManager.AppSettings["Licence"];
            }
            catch (Exception cex)
            {
                LogWriter.WriteLog(cex);
                licence = string.Empty;

            }
            // A LICNO of "N", or a missing LICNO or Licence setting, makes the licence invalid
            // without any decryption.
            if (licno != "N" && !string.IsNullOrEmpty(licno) && !string.IsNullOrEmpty(licence))
            {
                try
                {
                    if (licence != null && licence.Length > 5)
                    {
                        // Only exactly three comma-separated fields are accepted; a comma inside
                        // the password would give four fields and fail.
                        TokniseString = DataAccess.Decrypt(licence).Split(',');

                        if (TokniseString.Length == 3)
                        {
                            Validity = TokniseString[2];
                            DataAccess.SqlDatabase = TokniseString[0];
                            DataAccess.SqlPassword = TokniseString[1];

                            if (!checkvalidity())
                            {
                                IsValid = false;
                            }

                        }
                        else
                        {
                            IsValid = false;
                        }
                    }
                    else
                    {
                        IsValid = false;
                    }
                }
                catch (Exception cex)
                {
                    LogWriter.WriteLog(cex);
                    IsValid = false;
                }
            }
            else
            {
                IsValid = false;
            }
        }

        int ValidateDate(string date)
        {
            if (Validity == "01-JAN-2000")
            {
                System.Windows.Forms.MessageBox.Show("PRITETEC INTERFACE NOT ACTIVATED ON THIS LICENCE");
                return -1;
            }

            DataAccess.Validity = DateTime.ParseExact(date, "dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture);

            if (DataAccess.Validity >= DateTime.Now.Date)
            {
                // Validity is midnight and Now carries the time of day, so 5 days ahead at 10:00
                // gives 4.58 and Days returns 4; on the expiry day itself the fraction truncates
                // to 0.
                return (DataAccess.Validity.Subtract(DateTime.Now).Days);
            }
            else
                return -1;
        }

        bool checkvalidity()
        {
            int rem = ValidateDate(Validity);
            if (Validity == "01-JAN-2000")
            {
                System.Windows.Forms.MessageBox.Show("PRITETEC INTERFACE NOT ACTIVATED ON THIS LICENCE");
                return false;
            }
                
            if (rem < 0)
            {
                MessageBox.Show("Validity Expire Please Contact Vendor for Validity");
                return false;
            }
            // A result of 0 (the last day) passes without a warning, since the range starts at 1.
            if (rem <=10 && rem >0)
            {
                System.Windows.Forms.MessageBox.Show("Your Validity will Expire after " + rem + " days. Please Contact Vendor for Validity");
            }
            return true;
        }
    }
}
