using System;
using System.Collections;
using System.Linq;
using System.Security.Cryptography;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;

namespace SyleLioClassLib.Database
{
    public partial class InterfaceDevice : InterfaceBase
    {
        /// <summary>Deletes the tokens (of the tenant; partnerId -1: of any tenant) with their push registrations; their FIDO keys go with them.</summary>
        public bool DeleteDevice(Connection conn, int partnerId, int[] ids)
        {
            return Try(() =>
            {
                // one parameter an id, the tenant after them
                string inList = string.Join(",", ids.Select((id, index) => "@p" + index));
                object[] args = ids.Cast<object>().Concat(new object[] { partnerId }).ToArray();
                string tenant = " AND (@p" + ids.Length + "=-1 OR [Partner Id]=@p" + ids.Length + ")";
                conn.Execute("DELETE FROM [MobilePushNotification] WHERE [Device Id] IN (" + inList + ")" + tenant, args);
                conn.Execute("DELETE FROM [Device] WHERE [Id] IN (" + inList + ")" + tenant, args);
                return true;
            });
        }

        /// <summary>The tokens assigned to a user; printedSerialNumber null gives all of them.</summary>
        public TableDevice[] FindDeviceByPrintedSerialNumber(Connection conn, int partnerUserId, string printedSerialNumber)
        {
            return Try(() => RowMapper.All<TableDevice>(conn.Select(
                "SELECT * FROM [Device] WHERE [Assigned Partner User Id]=@p0 AND (@p1 IS NULL OR [Printed Serial Number]=@p1) ORDER BY [Id]",
                partnerUserId, printedSerialNumber)).ToArray());
        }

        /// <summary>The token with this unique identifier (its activation id), of the tenant (partnerId -1: any tenant).</summary>
        public TableDevice FindDeviceByUniqueIdentifier(Connection conn, int partnerId, string uniqueIdentifier)
        {
            return Try(() => RowMapper.First<TableDevice>(conn.Select(
                "SELECT * FROM [Device] WHERE [Unique Identifier]=@p0 AND (@p1=-1 OR [Partner Id]=@p1) ORDER BY [Id]", uniqueIdentifier, partnerId)));
        }

        /// <summary>The user's first token of this [Device Type] (null when the user has none).</summary>
        public TableDevice FindDeviceByDeviceType(Connection conn, int partnerUserId, int deviceType)
        {
            return Try(() => RowMapper.First<TableDevice>(conn.Select(
                "SELECT * FROM [Device] WHERE [Assigned Partner User Id]=@p0 AND [Device Type]=@p1 ORDER BY [Id]", partnerUserId, deviceType)));
        }

        /// <summary>The token with this id.</summary>
        public TableDevice GetDevice(Connection conn, int id)
        {
            return Try(() => RowMapper.First<TableDevice>(conn.Select("SELECT * FROM [Device] WHERE [Id]=@p0", id)));
        }

        /// <summary>The token with this id, or null (GetLastError tells why).</summary>
        public TableDevice FindDeviceById(Connection conn, int id)
        {
            // read the row
            TableDevice device = GetDevice(conn, id);
            // no row and no error: say so
            if (device == null && LastError.Length == 0)
            {
                LastError = "Token " + id + " not found";
            }
            return device;
        }

        /// <summary>The token with this printed serial number, or null (with no error when there is none).</summary>
        public TableDevice FindDeviceByPrintedSerialNumber(Connection conn, string printedSerialNumber)
        {
            return Try(() => RowMapper.First<TableDevice>(conn.Select("SELECT * FROM [Device] WHERE [Printed Serial Number]=@p0 ORDER BY [Id]", printedSerialNumber)));
        }

        /// <summary>How many tokens the batch holds.</summary>
        public int GetDeviceDeviceCountByBatch(Connection conn, int batchId)
        {
            return Try(() => Convert.ToInt32(conn.Scalar("SELECT COUNT(*) FROM [Device] WHERE [Batch Id]=@p0", batchId)));
        }

        /// <summary>Saves who the token belongs to (tenant, user) and its status.</summary>
        public bool UpdateDevice(Connection conn, TableDevice device)
        {
            return UpdateDevice(conn, device, false);
        }

        /// <summary>Saves who the token belongs to (tenant, user) and its status; with updateSecretKey its stored key too.</summary>
        public bool UpdateDevice(Connection conn, TableDevice device, bool updateSecretKey)
        {
            return Try(() =>
            {
                // the owner and the status
                int changed = conn.Execute("UPDATE [Device] SET [Partner Id]=@p0, [Assigned Partner User Id]=@p1, [Status]=@p2 WHERE [Id]=@p3",
                    device.PartnerId, device.AssignedPartnerUserId, device.Status, device.Id);
                // the key when asked
                if (updateSecretKey)
                {
                    conn.Execute("UPDATE [Device] SET [Secret Key]=@p0 WHERE [Id]=@p1", device.SecretKey, device.Id);
                }
                if (changed == 0)
                {
                    LastError = "Token " + device.Id + " not found";
                }
                return changed > 0;
            });
        }

        /// <summary>Saves the token's code settings: its length, window (a time token's time step) and drift.</summary>
        public bool UpdateDeviceSettings(Connection conn, TableDevice device)
        {
            return Try(() => conn.Execute("UPDATE [Device] SET [OTP Length]=@p0, [OTP Window Size]=@p1, [Time Drift]=@p2 WHERE [Id]=@p3",
                device.OTPLength, device.OTPWindowSize, device.TimeDrift, device.Id) > 0);
        }

        /// <summary>Stores one token made by CreateDefaultDevice (the portal's token page adds it so); sets its Id.</summary>
        public bool AddDevice(Connection conn, TableDevice device)
        {
            return Try(() =>
            {
                InsertDevice(conn, device);
                return true;
            });
        }

        /// <summary>
        /// A token made of the settings given, not yet stored: the pattern the tokens of an import
        /// take. A secret key given (hex) is stored as the tenant's key management keeps keys;
        /// -1 for the job or batch means none.
        /// </summary>
        public TableDevice CreateDefaultDevice(Connection conn, KeyProviderInfo keyManagement, int partnerId, int jobId, int batchId,
            short deviceType, int otpType, short otpWindowSize, short otpLength, string secretKey, string printedSerialNumber, string pin,
            string uniqueIdentifier, string manufacturer, short status, short timeDrift, MobileUsage mobileUsage = null, string tokenAlias = null,
            string mobileTokenIssuerName = null)
        {
            // the settings as the row keeps them
            TableDevice device = new TableDevice
            {
                PartnerId = partnerId,
                JobId = jobId == -1 ? (int?)null : jobId,
                BatchId = batchId == -1 ? (int?)null : batchId,
                DeviceType = deviceType,
                OTPType = otpType,
                OTPWindowSize = otpWindowSize,
                OTPLength = otpLength,
                PrintedSerialNumber = printedSerialNumber,
                PIN = pin,
                UniqueIdentifier = uniqueIdentifier,
                Manufacturer = manufacturer,
                Status = status,
                TimeDrift = timeDrift,
                StartingCounter = "0",
                NextCounter = "0",
                MaxUses = "9999999999",
                TokenAlias = tokenAlias.IsNullOrEmpty() ? null : tokenAlias,
                MobileTokenIssuerName = mobileTokenIssuerName.IsNullOrEmpty() ? null : mobileTokenIssuerName,
                Usage = mobileUsage?.ToString(),
                MobileUsageFlags = (int)(mobileUsage?.Flags ?? MobileUsage.FlagsEnum.None)
            };
            // a key given is kept as the tenant keeps keys
            if (!secretKey.IsNullOrEmpty())
            {
                device.SecretKey = (keyManagement ?? new InterfacePartnerSettings().GetKeyProviderInfo(conn, partnerId)).ProtectKeyHex(secretKey);
            }
            return device;
        }

        /// <summary>
        /// Imports tokens from the lines of a CSV file (or a matrix-card file): map[i] names what
        /// column i holds (a DeviceImportColumnsEnum number, -1 unused); each token takes the other
        /// settings of the pattern device, and all of them go into a new batch of the tenant.
        /// Every line that can't be taken is logged in results. Unless commitWithErrors, one bad
        /// line keeps the whole file out.
        /// </summary>
        public ImportDeviceStats ImportDevicesFromCsv(Connection conn, TablePartnerUser currentUser, int partnerId, ArrayList importList,
            ArrayList importListMap, ImportResults results, bool ignoreFirstRecord, TableDevice pattern, bool commitWithErrors, string comments,
            string tokenAlias)
        {
            ImportDeviceStats stats = new ImportDeviceStats();
            stats.OptionCommitWithErrors = commitWithErrors;
            try
            {
                LastError = string.Empty;
                if (importList == null)
                {
                    throw new InvalidOperationException("No import data: start the import again");
                }
                // an XML file (PSKC) gives a line a key package, with its serial number and key in that order
                if (importListMap == null)
                {
                    ReadPskcKeyPackages(importList);
                    importListMap = new ArrayList { (int)DeviceImportColumnsEnum.SerialNumber, (int)DeviceImportColumnsEnum.SecretKey };
                    ignoreFirstRecord = false;
                }
                KeyProviderInfo keys = new InterfacePartnerSettings().GetKeyProviderInfo(conn, partnerId);
                // first read every line into a token, so nothing is stored when a line is bad
                ArrayList devices = new ArrayList();
                ArrayList serialNumbers = new ArrayList();
                for (int line = ignoreFirstRecord ? 1 : 0; line < importList.Count; line++)
                {
                    string[] fields = ((string)importList[line]).Split(',');
                    string error;
                    TableDevice device = ReadImportLine(conn, fields, importListMap, pattern, keys, serialNumbers, out error);
                    if (device == null)
                    {
                        stats.DeviceAddErrorCount++;
                        results.AddResult("Error", string.Empty, ImportField(fields, importListMap, DeviceImportColumnsEnum.SerialNumber), error);
                        continue;
                    }
                    serialNumbers.Add(device.PrintedSerialNumber);
                    devices.Add(device);
                }
                if (stats.DeviceAddErrorCount > 0 && !commitWithErrors)
                {
                    return stats;
                }
                if (devices.Count == 0)
                {
                    return stats;
                }
                // the batch the tokens go into
                DateTime now = DateTime.Now;
                TableBatch batch = new TableBatch
                {
                    PartnerId = partnerId,
                    Description = "Token import " + now.ToString("yyyy-MM-dd HH:mm:ss"),
                    Comments = comments,
                    CreatedOn = now,
                    StartDate = now,
                    FinishDate = now,
                    LastUpdated = now,
                    LastUpdatedByFirstName = currentUser?.FirstName,
                    LastUpdatedByLastName = currentUser?.LastName
                };
                InterfaceBatch batches = new InterfaceBatch();
                if (!batches.InsertBatch(conn, batch))
                {
                    throw new InvalidOperationException(batches.GetLastError());
                }
                // store the tokens
                foreach (TableDevice device in devices)
                {
                    device.BatchId = batch.Id;
                    device.TokenAlias = tokenAlias.IsNullOrEmpty() ? pattern.TokenAlias : tokenAlias;
                    InsertDevice(conn, device);
                    stats.DeviceAddSuccessCount++;
                    results.AddResult("Added", string.Empty, device.PrintedSerialNumber, string.Empty);
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                stats.UnexpectedException = true;
            }
            return stats;
        }

        /// <summary>
        /// Turns the lines of a PSKC file (RFC 6030) into one "serial number,key in hex" line a key
        /// package, in place (the import's summary counts them). Keys must be given in clear
        /// (PlainValue, base64); the serial number is the device's SerialNo, else the key's Id.
        /// </summary>
        private static void ReadPskcKeyPackages(ArrayList importList)
        {
            // the file's text as one document
            System.Xml.XmlDocument document = new System.Xml.XmlDocument();
            document.LoadXml(string.Join("\n", importList.ToArray()));
            System.Xml.XmlNamespaceManager names = new System.Xml.XmlNamespaceManager(document.NameTable);
            names.AddNamespace("pskc", "urn:ietf:params:xml:ns:keyprov:pskc");
            importList.Clear();
            foreach (System.Xml.XmlNode package in document.SelectNodes("//pskc:KeyPackage", names))
            {
                // the serial number and the key in clear
                System.Xml.XmlNode serial = package.SelectSingleNode("pskc:DeviceInfo/pskc:SerialNo", names) ??
                                            package.SelectSingleNode("pskc:Key/@Id", names);
                System.Xml.XmlNode secret = package.SelectSingleNode("pskc:Key/pskc:Data/pskc:Secret/pskc:PlainValue", names);
                string keyHex = string.Empty;
                if (secret != null)
                {
                    try
                    {
                        keyHex = Convert.FromBase64String(secret.InnerText.Trim()).ToHex();
                    }
                    catch (FormatException)
                    {
                        keyHex = "no base64";
                    }
                }
                importList.Add((serial == null ? string.Empty : serial.InnerText.Trim().Replace(",", string.Empty)) + "," + keyHex);
            }
        }

        /// <summary>The text of a line's column that the map names for the field ("" when none).</summary>
        private static string ImportField(string[] fields, ArrayList importListMap, DeviceImportColumnsEnum column)
        {
            for (int i = 0; i < fields.Length && i < importListMap.Count; i++)
            {
                if ((int)importListMap[i] == (int)column)
                {
                    return fields[i].Trim();
                }
            }
            return string.Empty;
        }

        /// <summary>The token of one import line, or null with the reason.</summary>
        private TableDevice ReadImportLine(Connection conn, string[] fields, ArrayList importListMap, TableDevice pattern, KeyProviderInfo keys,
            ArrayList serialNumbersSoFar, out string error)
        {
            error = null;
            // the serial number must be new
            string serialNumber = ImportField(fields, importListMap, DeviceImportColumnsEnum.SerialNumber);
            if (serialNumber.IsNullOrEmpty())
            {
                error = "No serial number";
                return null;
            }
            if (serialNumbersSoFar.Contains(serialNumber) || FindDeviceByPrintedSerialNumber(conn, serialNumber) != null)
            {
                error = "A token with this serial number exists already";
                return null;
            }
            TableDevice device = CopyPattern(pattern);
            device.PrintedSerialNumber = serialNumber;
            // the secret key, in hex or base32
            string keyHex = ImportField(fields, importListMap, DeviceImportColumnsEnum.SecretKey).Replace(" ", string.Empty);
            string keyBase32 = ImportField(fields, importListMap, DeviceImportColumnsEnum.SecretKeyBase32).Replace(" ", string.Empty);
            if (!keyBase32.IsNullOrEmpty())
            {
                byte[] key = FromBase32(keyBase32);
                if (key == null)
                {
                    error = "The secret key is no base32";
                    return null;
                }
                keyHex = key.ToHex();
            }
            if (!keyHex.IsNullOrEmpty())
            {
                if (keyHex.Length % 2 != 0 || !keyHex.All(Uri.IsHexDigit))
                {
                    error = "The secret key is no hex";
                    return null;
                }
                device.SecretKey = keys.ProtectKeyHex(keyHex);
            }
            else if (device.DeviceType != (short)DeviceTypesEnum.MatrixCard)
            {
                error = "No secret key";
                return null;
            }
            // a matrix card's grid
            if (device.DeviceType == (short)DeviceTypesEnum.MatrixCard)
            {
                short rows;
                short columns;
                string values = ImportField(fields, importListMap, DeviceImportColumnsEnum.MatrixGridValues);
                string rowHeader = ImportField(fields, importListMap, DeviceImportColumnsEnum.MatrixGridRowHeader);
                if (!short.TryParse(ImportField(fields, importListMap, DeviceImportColumnsEnum.MatrixGridRows), out rows) || rows < 1 ||
                    !short.TryParse(ImportField(fields, importListMap, DeviceImportColumnsEnum.MatrixGridColumns), out columns) || columns < 1)
                {
                    error = "The grid's rows and columns must be numbers";
                    return null;
                }
                if (values.Split('-').Length != rows * columns || rowHeader.Length < rows)
                {
                    error = "The grid needs rows x columns values (joined by -) and a row header a row";
                    return null;
                }
                device.MatrixCardValue = values;
                device.MatrixRows = rows;
                device.MatrixColumns = columns;
                device.MatrixRowHeader = rowHeader;
            }
            return device;
        }

        /// <summary>The bytes of a base32 text (RFC 4648, padding and case ignored), or null when it is none.</summary>
        private static byte[] FromBase32(string text)
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            System.Collections.Generic.List<byte> bytes = new System.Collections.Generic.List<byte>();
            int buffer = 0;
            int bits = 0;
            foreach (char character in text.TrimEnd('=').ToUpperInvariant())
            {
                // five bits a character
                int value = alphabet.IndexOf(character);
                if (value < 0)
                {
                    return null;
                }
                buffer = (buffer << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    bytes.Add((byte)(buffer >> (bits - 8)));
                    bits -= 8;
                }
            }
            return bytes.Count == 0 ? null : bytes.ToArray();
        }

        /// <summary>A new token with the pattern's settings.</summary>
        private static TableDevice CopyPattern(TableDevice pattern)
        {
            return new TableDevice
            {
                PartnerId = pattern.PartnerId,
                JobId = pattern.JobId,
                BatchId = pattern.BatchId,
                DeviceType = pattern.DeviceType,
                OTPType = pattern.OTPType,
                OTPWindowSize = pattern.OTPWindowSize,
                OTPLength = pattern.OTPLength,
                SecretKey = pattern.SecretKey,
                PIN = pattern.PIN,
                Manufacturer = pattern.Manufacturer,
                Status = pattern.Status,
                TimeDrift = pattern.TimeDrift,
                StartingCounter = pattern.StartingCounter,
                NextCounter = pattern.NextCounter,
                MaxUses = pattern.MaxUses,
                TokenAlias = pattern.TokenAlias,
                MobileTokenIssuerName = pattern.MobileTokenIssuerName,
                Usage = pattern.Usage,
                MobileUsageFlags = pattern.MobileUsageFlags,
                AssignedPartnerUserId = pattern.AssignedPartnerUserId,
                MatrixCardValue = pattern.MatrixCardValue,
                MatrixRows = pattern.MatrixRows,
                MatrixColumns = pattern.MatrixColumns,
                MatrixRowHeader = pattern.MatrixRowHeader,
                MatrixOptions = pattern.MatrixOptions
            };
        }

        /// <summary>Stores a new token (its serial number and unique identifier are made here); sets its Id.</summary>
        private static void InsertDevice(Connection conn, TableDevice device)
        {
            // the next serial number and a new unique identifier
            device.SerialNumber = Convert.ToInt32(conn.Scalar("SELECT COALESCE(MAX([Serial Number]),0)+1 FROM [Device]"));
            byte[] unique = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(unique);
            }
            device.UniqueIdentifier = unique.ToHex().ToLowerInvariant();
            device.Id = conn.Insert("INSERT INTO [Device] ([Partner Id],[Job Id],[Batch Id],[Serial Number],[OTP Length],[Max Uses],[Secret Key],[Starting Counter]," +
                                    "[OTP Type],[Printed Serial Number],[Assigned Partner User Id],[Next Counter],[OTP Window Size],[PIN],[Unique Identifier]," +
                                    "[Device Type],[Manufacturer],[Status],[Time Drift],[Usage],[Token Alias],[Mobile Token Issuer Name],[MobileUsageFlags]," +
                                    "[MatrixCardValue],[MatrixRows],[MatrixColumns],[MatrixRowHeader],[MatrixOptions],[Failed OTP Requests]) " +
                                    "VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12,@p13,@p14,@p15,@p16,@p17,@p18,@p19,@p20,@p21,@p22," +
                                    "@p23,@p24,@p25,@p26,@p27,0)",
                device.PartnerId, device.JobId, device.BatchId, device.SerialNumber, device.OTPLength, device.MaxUses, device.SecretKey,
                device.StartingCounter, device.OTPType, device.PrintedSerialNumber, device.AssignedPartnerUserId, device.NextCounter,
                device.OTPWindowSize, device.PIN, device.UniqueIdentifier, device.DeviceType, device.Manufacturer, device.Status,
                device.TimeDrift, device.Usage, device.TokenAlias, device.MobileTokenIssuerName, device.MobileUsageFlags,
                device.MatrixCardValue, device.MatrixRows, device.MatrixColumns, device.MatrixRowHeader, device.MatrixOptions);
        }

        /// <summary>True when the token is a copy of another (made by DuplicateDevices: its source's serial number in MatrixOptions).</summary>
        public static bool IsDeviceDuplicate(TableDevice device)
        {
            return device.DeviceType != (short)DeviceTypesEnum.MatrixCard && !device.MatrixOptions.IsNullOrEmpty();
        }

        /// <summary>
        /// Makes a copy of a token (same key and settings) for another user (partnerUserId -1:
        /// none): serial number SOURCE-N, N counting the copies of the source.
        /// </summary>
        public DeviceDuplicate DuplicateDevices(Connection conn, TableDevice device, int partnerUserId)
        {
            return Try(() =>
            {
                // the copy's serial number follows the copies made so far
                int copies = Convert.ToInt32(conn.Scalar("SELECT COUNT(*) FROM [Device] WHERE [MatrixOptions]=@p0", device.PrintedSerialNumber));
                TableDevice copy = CopyPattern(device);
                copy.PrintedSerialNumber = device.PrintedSerialNumber + "-" + (copies + 1);
                while (FindDeviceByPrintedSerialNumber(conn, copy.PrintedSerialNumber) != null)
                {
                    copies++;
                    copy.PrintedSerialNumber = device.PrintedSerialNumber + "-" + (copies + 1);
                }
                copy.MatrixOptions = device.PrintedSerialNumber;
                copy.AssignedPartnerUserId = partnerUserId == -1 ? (int?)null : partnerUserId;
                InsertDevice(conn, copy);
                return new DeviceDuplicate
                {
                    DeviceId = copy.Id,
                    PrintedSerialNumber = copy.PrintedSerialNumber,
                    AssignedId = partnerUserId
                };
            });
        }
    }
}
