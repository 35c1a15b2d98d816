using Xunit;

namespace SyleLioClassLib.Tests
{
    /// <summary>
    /// The LDAP password check of the SSO site's sign-in (System.DirectoryType Ldap) against the private slapd of
    /// tools/ldap.sh (127.0.0.1:3389, base dc=sylelio,dc=test, cn=admin / admin).
    /// </summary>
    public class LdapTests
    {
        private const string Server = "127.0.0.1:3389/dc=sylelio,dc=test";

        [Fact]
        public void BindChecksThePassword()
        {
            string path = null;
            int code = 0;
            Assert.True(Util.AuthenticateLdapUser(Server, "cn=admin,dc=sylelio,dc=test", "admin", ref path, ref code), path);
            Assert.Equal(0, code);

            Assert.False(Util.AuthenticateLdapUser(Server, "cn=admin,dc=sylelio,dc=test", "wrong", ref path, ref code));
            Assert.False(Util.AuthenticateLdapUser(Server, "cn=admin,dc=sylelio,dc=test", "", ref path, ref code));
            Assert.Equal(49, code);
        }
    }
}
