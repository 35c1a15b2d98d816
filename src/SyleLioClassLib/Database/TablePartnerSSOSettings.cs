namespace SyleLioClassLib.Database
{
    /// <summary>A row of [PartnerSSOSettings].</summary>
    public partial class TablePartnerSSOSettings
    {
        public int Id { get; set; }
        public int? PartnerId { get; set; }
        public short? AllowSingleFactor { get; set; }
        public short? AllowSSO { get; set; }
        public string LogoURL { get; set; }
        public short? AllowChangePassword { get; set; }
        public int? C2FAuthEngine { get; set; }
        public int? C1FAuthEngine { get; set; }
        public string C2FEndpoint { get; set; }
        public string C1FEndpoint { get; set; }
        /// <summary>The engine that checks a single-factor (password only) login.</summary>
        public int? SingleFactorAuthEngine
        {
            get
            {
                return C1FAuthEngine;
            }
            set
            {
                C1FAuthEngine = value;
            }
        }

        /// <summary>The SAML2 signing certificate with its private key: base64 of a PKCS#12 file.</summary>
        public string SSOCert { get; set; }

        /// <summary>The signing certificate alone: base64 of its DER bytes.</summary>
        public string SSOCertPublic { get; set; }

        /// <summary>
        /// [SSO Secondary Cert Public]: a second certificate (base64 of its DER bytes) whose key the OIDC JWKS
        /// publishes beside the signing one, during a key rollover.
        /// </summary>
        public string SSOSecondaryCertPublic { get; set; }

        /// <summary>[SSO PW]: the PKCS#12 password as the tenant's key provider stores it (KeyProviderInfo.Protect).</summary>
        public string SSOPW { get; set; }

        /// <summary>The PKCS#12 password as stored ([SSO PW]).</summary>
        public string SSOPassword
        {
            get
            {
                return SSOPW;
            }
            set
            {
                SSOPW = value;
            }
        }

        /// <summary>Where the first factor is checked ([C1F Endpoint]): the token endpoint or the RADIUS server.</summary>
        public string SingleFactorEndpoint
        {
            get
            {
                return C1FEndpoint;
            }
            set
            {
                C1FEndpoint = value;
            }
        }

        /// <summary>The second endpoint value ([C2F Endpoint]): the RADIUS shared secret.</summary>
        public string TwoFactorEndpoint
        {
            get
            {
                return C2FEndpoint;
            }
            set
            {
                C2FEndpoint = value;
            }
        }

        /// <summary>Inserts the settings as a new row; the new id is set on the object.</summary>
        public void Add(Connection conn)
        {
            // every column but the id, in the order of Values()
            Id = conn.Insert(
                "INSERT INTO [PartnerSSOSettings] ([Partner Id],[Allow Single Factor],[Allow SSO],[Logo URL],[Allow Change Password],[SSO PW]," +
                "[SSO Cert],[SSO Cert Public],[C2F Auth Engine],[C1F Auth Engine],[C2F Endpoint],[C1F Endpoint]) " +
                "VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11)",
                Values());
        }

        /// <summary>Writes every column of the settings back to their row.</summary>
        public void Update(Connection conn)
        {
            // the values in column order, then the row id
            object[] values = Values();
            object[] args = new object[values.Length + 1];
            values.CopyTo(args, 0);
            args[values.Length] = Id;
            conn.Execute(
                "UPDATE [PartnerSSOSettings] SET [Partner Id]=@p0,[Allow Single Factor]=@p1,[Allow SSO]=@p2,[Logo URL]=@p3," +
                "[Allow Change Password]=@p4,[SSO PW]=@p5,[SSO Cert]=@p6,[SSO Cert Public]=@p7,[C2F Auth Engine]=@p8,[C1F Auth Engine]=@p9," +
                "[C2F Endpoint]=@p10,[C1F Endpoint]=@p11 WHERE [Id]=@p12",
                args);
        }

        /// <summary>The column values in the order Add and Update write them.</summary>
        private object[] Values()
        {
            return new object[]
            {
                PartnerId, AllowSingleFactor, AllowSSO, LogoURL, AllowChangePassword, SSOPW, SSOCert, SSOCertPublic,
                C2FAuthEngine, C1FAuthEngine, C2FEndpoint, C1FEndpoint
            };
        }
    }
}
