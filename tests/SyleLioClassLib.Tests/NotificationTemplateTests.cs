using System.Collections.Generic;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Services.Notification;
using SyleLioClassLib.Services.Notification.Models;
using Xunit;

namespace SyleLioClassLib.Tests
{
    /// <summary>The rules of the notification templates the portal's template pages and the senders rest on.</summary>
    public class NotificationTemplateTests : IClassFixture<Tenant>
    {
        private readonly Tenant _t;
        public NotificationTemplateTests(Tenant tenant) { _t = tenant; }

        private NotificationTemplate Add(NotificationTemplateService service, string code, string name, string body, bool isDefault, bool isActive = true)
        {
            NotificationTemplate template = service.AddTemplate(_t.Conn, new NotificationTemplate
            {
                PartnerId = _t.Partner.Id, TemplateCode = code, TemplateName = name, NotificationType = NotificationTransportEnum.Email,
                Subject = "Hi {{user.firstName}}", Body = body, IsActive = isActive, IsDefault = isDefault
            });
            Assert.True(template != null, service.GetLastError());
            return template;
        }

        [Fact]
        public void TheTenantsActiveDefaultTemplateWinsOverTheSystemOne_UnderAnyNameOfItsCode()
        {
            var service = new NotificationTemplateService();
            try
            {
                // Without a template of its own the tenant gets the system template of the seed.
                NotificationTemplate system = service.GetEffectiveTemplate(_t.Conn, _t.Partner.Id, NotificationTemplateEnum.ACCOUNT_LOCKED, NotificationTransportEnum.Email);
                Assert.True(system.IsSystemTemplate && system.PartnerId == null);

                // An inactive template is passed over; of two active ones the default is taken, whichever alias stored it.
                Add(service, "ACCOUNT_LOCKED", "inactive", "inactive body", true, false);
                Add(service, "AccountLocked", "other", "other body", false);
                NotificationTemplate chosen = Add(service, "ACCOUNT_LOCKED", "chosen", "Locked {{User.FirstName}} {{unknown}}", true);
                NotificationTemplate effective = service.GetEffectiveTemplate(_t.Conn, _t.Partner.Id, NotificationTemplateEnum.AccountLocked, NotificationTransportEnum.Email);
                Assert.Equal(chosen.Id, effective.Id);
                Assert.Equal("other body", service.GetTemplateByName(_t.Conn, _t.Partner.Id, NotificationTemplateEnum.AccountLocked, NotificationTransportEnum.Email, "other").Body);

                // Placeholders are filled whatever their case; one without a value stays as written.
                Assert.Equal("Locked Ann {{unknown}}", service.RenderTemplate(effective, new Dictionary<string, string> { { "user.firstName", "Ann" } }));
            }
            finally
            {
                _t.Conn.Execute("DELETE FROM [NotificationTemplate] WHERE [PartnerId]=@p0", _t.Partner.Id);
            }
        }

        [Fact]
        public void AStaleSaveIsRefused_AndResetGivesTheTemplateTheSystemTextsAgain()
        {
            var service = new NotificationTemplateService();
            try
            {
                NotificationTemplate template = Add(service, "LoginInformation", "mine", "my body", true);

                // A save of the version read goes through and counts up; a second save of the old version is refused.
                NotificationTemplate stale = service.GetTemplate(_t.Conn, template.Id);
                template.Body = "changed";
                Assert.True(service.UpdateTemplate(_t.Conn, template), service.GetLastError());
                Assert.Equal(2, template.Version);
                stale.Body = "lost";
                Assert.False(service.UpdateTemplate(_t.Conn, stale));
                Assert.Equal("changed", service.GetTemplate(_t.Conn, template.Id).Body);

                // Reset copies the system template's texts into the tenant's template; a system template is never deleted.
                Assert.True(service.ResetToSystemDefault(_t.Conn, _t.Partner.Id, "LOGIN_INFORMATION", NotificationTransportEnum.Email, 0), service.GetLastError());
                NotificationTemplate system = service.GetEffectiveTemplate(_t.Conn, null, NotificationTemplateEnum.LoginInformation, NotificationTransportEnum.Email);
                Assert.Equal(system.Body, service.GetTemplate(_t.Conn, template.Id).Body);
                Assert.False(service.DeleteTemplate(_t.Conn, system.Id));
                Assert.True(service.DeleteTemplate(_t.Conn, template.Id));
            }
            finally
            {
                _t.Conn.Execute("DELETE FROM [NotificationTemplate] WHERE [PartnerId]=@p0", _t.Partner.Id);
            }
        }
    }
}
