using QlikView.Qvx.QvxLibrary;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace BigQueryConnector
{
    /// <summary>
    /// Logging, simple tables, hashing and the licence check, shared by the whole connector.
    /// </summary>
    internal static class QlikHelper
    {
        /// <summary>
        /// Public key that licence files are signed with; the private key is not kept here.
        /// </summary>
        private const string LicensePublicKey = "<RSAKeyValue><Modulus>lqqsW64aq9IlhmC0HLAYgOyyV2AWmQJ7mVPq1bb3wrQyMER5yQPgS+lgMg2fijt7l/foSSmlc0sbsoeEamPurkEHYHbKaL8t0aO2IsABTes/mdmyNpIF9afuBNB3cuQTO1zKHkkcPhiqHFcx09L2ACTfziDC5A8++hqurio3rMfrapJ3JiQSCTdkdUTpwd86JGcUYTZWcGzBKzS6gmIWJWTcyD/e5IfGXgydWOO2P8Lj4v3CIJxK5DW7boXzUFHFN2ogmRl17+cxMeNSBzI3UczBAAEoTK0r8U8vqCDWndScRWmc74Mn9Rp/GkmVdrqT64/mNf2mE+1qkf1S19nXsQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static void QlikLog(string text)
        {
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, text);
        }

        public static void QlikDebug(string text)
        {
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Debug, text);
        }

        public static void QlikError(string text)
        {
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, text);
        }

        /// <summary>
        /// Logs the text as an error and returns the exception for the caller to throw.
        /// </summary>
        public static Exception QlikException(string text)
        {
            QlikError(text);
            return new Exception(text);
        }

        /// <summary>
        /// A table of one text field with a row per value.
        /// </summary>
        public static QvxTable CreateSimpleTable(string tableName, string fieldName, string[] values)
        {
            QvxField field = new QvxField(fieldName, QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, FieldAttrType.ASCII);
            List<QvxDataRow> rows = new List<QvxDataRow>();
            foreach (string value in values)
            {
                QvxDataRow row = new QvxDataRow();
                row[field] = value;
                rows.Add(row);
            }
            return new QvxTable()
            {
                TableName = tableName,
                Fields = new QvxField[] { field },
                GetRows = delegate
                {
                    return rows;
                }
            };
        }

        /// <summary>
        /// SHA-256 of the text as lower-case hex.
        /// </summary>
        public static string GetHash(string text)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return string.Concat(sha256.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        public static string MparametersToString(Dictionary<string, string> parameters)
        {
            if (parameters == null)
            {
                return "no parameters";
            }
            return string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value));
        }

        /// <summary>
        /// The folder of the connector's exe.
        /// </summary>
        public static string GetConnectorPath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// True only when the licence file beside the exe exists, its signature verifies against
        /// the public key, it names the connector type and it has not expired. The file holds the
        /// lines connector=, expires= (yyyy-MM-dd) and signature=, the signature being RSA SHA-256
        /// of the other lines joined by '\n'.
        /// </summary>
        public static bool VerifyLicense(string licenseFile, string connectorType)
        {
            string path = Path.Combine(GetConnectorPath(), licenseFile);
            try
            {
                if (!File.Exists(path))
                {
                    QlikError("No licence found at " + path);
                    return false;
                }
                string[] lines = File.ReadAllLines(path).Where(line => line.Length > 0).ToArray();
                Dictionary<string, string> license = lines.Select(line => line.Split(new[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => pair[1]);
                string signed = string.Join("\n", lines.Where(line => !line.StartsWith("signature=")));
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(LicensePublicKey);
                    if (!rsa.VerifyData(Encoding.UTF8.GetBytes(signed), "SHA256", Convert.FromBase64String(license["signature"])))
                    {
                        QlikError("Licence signature does not verify");
                        return false;
                    }
                }
                if (license["connector"] != connectorType)
                {
                    QlikError("Licence is not for connector " + connectorType);
                    return false;
                }
                if (DateTime.ParseExact(license["expires"], "yyyy-MM-dd", CultureInfo.InvariantCulture) < DateTime.Today)
                {
                    QlikError("Licence expired " + license["expires"]);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                QlikError("Licence could not be read: " + ex.Message);
                return false;
            }
        }
    }
}
