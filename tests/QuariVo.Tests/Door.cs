using System;
using System.Diagnostics;
using System.Security.Cryptography;

namespace QuariVo.Tests
{
    /// <summary>
    /// The 008 site's JSON door that tools/test.sh serves on 127.0.0.1:8080, the API login and SMS/voice gateway account
    /// the tests give tenant 1 ([PartnerApi]; the door lower-cases login and key; the gateway is kept where set), and users with an HOTP token of the
    /// RFC 4226 test key, written straight into the private MariaDB of tools/db.sh.
    /// </summary>
    public static class Door
    {
        public const string Endpoint = "http://127.0.0.1:8080/AuthServer/REST/OATH/OATHServer.aspx";
        public const string Login = "selfservice";
        public const string Key = "selfservice-key";
        public const string Password = "Secret1!";
        private const string KeyHex = "3132333435363738393031323334353637383930";

        public static AuthServerRestApi Api() => new AuthServerRestApi(Login, Key, Endpoint);

        /// <summary>(Re)creates user LOGIN (password Secret1!) with one enabled HOTP token, serial PSN-LOGIN, token id TOK-LOGIN, counter 0.</summary>
        public static void AddUser(string login, short deviceType = 0)
        {
            Sql($@"INSERT INTO `PartnerApi` (`Partner Id`,`Created By Partner User Id`,`Description`,`Access Login`,`Access Key`,`Access Rights`)
                SELECT 1, 1, 'tests', '{Login}', '{Key}', '2147483647' FROM DUAL
                WHERE NOT EXISTS (SELECT 1 FROM `PartnerApi` WHERE `Access Login`='{Login}');
              UPDATE `Partner` SET `SMS Gateway User Name`=COALESCE(NULLIF(`SMS Gateway User Name`,''),'ACtests'), `SMS Gateway Password`=COALESCE(NULLIF(`SMS Gateway Password`,''),'tests-secret'), `SMS Gateway Provider Specific2`=COALESCE(NULLIF(`SMS Gateway Provider Specific2`,''),'+15550000000') WHERE `Id`=1;
              DELETE FROM `Device` WHERE `Assigned Partner User Id` IN (SELECT `Id` FROM `PartnerUser` WHERE `Login Name`='{login}');
              DELETE FROM `PartnerUser` WHERE `Login Name`='{login}';
              INSERT INTO `PartnerUser` (`Partner Id`,`Login Name`,`Login Password`,`First Name`,`Last Name`,`Email`,`Cell Phone`,`Created Date`,`Password Expiration Date`)
                VALUES (1,'{login}','{Password}','Test','User','{login}@localhost','+12015550123',NOW(6),DATE_ADD(NOW(6), INTERVAL 30 DAY));
              INSERT INTO `Device` (`Partner Id`,`OTP Length`,`Secret Key`,`OTP Type`,`Printed Serial Number`,`Assigned Partner User Id`,`Next Counter`,
                `OTP Window Size`,`Unique Identifier`,`Device Type`,`Status`,`Provision Date`,`Failed OTP Requests`)
                VALUES (1,6,'{KeyHex}',0,'PSN-{login}',LAST_INSERT_ID(),'0',10,'TOK-{login}',{deviceType},0,NOW(6),0);");
        }

        public static string Sql(string sql)
        {
            var psi = new ProcessStartInfo("mysql", "-h127.0.0.1 -P3307 -umfa -pmfa -N -B MfaDb")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            };
            using (var p = Process.Start(psi))
            {
                p.StandardInput.Write(sql);
                p.StandardInput.Close();
                var output = p.StandardOutput.ReadToEnd();
                var error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new InvalidOperationException(error);
                return output.Trim();
            }
        }

        /// <summary>RFC 4226 code of the test key at a counter.</summary>
        public static string Hotp(long counter)
        {
            var key = new byte[KeyHex.Length / 2];
            for (var i = 0; i < key.Length; i++)
                key[i] = Convert.ToByte(KeyHex.Substring(i * 2, 2), 16);
            var message = BitConverter.GetBytes(counter);
            Array.Reverse(message);
            var hash = new HMACSHA1(key).ComputeHash(message);
            var offset = hash[hash.Length - 1] & 0x0f;
            var binary = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            return (binary % 1000000).ToString("D6");
        }
    }
}
