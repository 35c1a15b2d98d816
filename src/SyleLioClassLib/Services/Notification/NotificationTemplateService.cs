using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Services.Notification.Models;

namespace SyleLioClassLib.Services.Notification
{
    /// <summary>
    /// The texts notifications are sent with ([NotificationTemplate]): a tenant's own templates,
    /// else the system templates (PartnerId NULL), else the built-in texts of the voice answers
    /// (for those the tenant's [PartnerSettings] Send IVR Success/Failure come first).
    /// Placeholders are written {{name}} and filled by RenderTemplate / RenderSubject.
    /// </summary>
    public class NotificationTemplateService
    {
        private static readonly Dictionary<NotificationTemplateEnum, string> Defaults = new Dictionary<NotificationTemplateEnum, string>
        {
            { NotificationTemplateEnum.TEMPLATE_PREFERRED_OFFLINE_AUTH_DENY, "You are not permitted access. Goodbye!" },
            { NotificationTemplateEnum.NOTIFICATION_IVR_APPROVED, "Thank you {{user.firstName}}. Your request has been approved. Goodbye!" },
            { NotificationTemplateEnum.NOTIFICATION_IVR_REJECT, "Your request has been denied. If you did not start it, call {{supportPhone}}. Goodbye!" }
        };

        /// <summary>{{name}}, spaces inside the braces allowed.</summary>
        private static readonly Regex PlaceholderPattern = new Regex(@"\{\{\s*([A-Za-z0-9_.]+)\s*\}\}", RegexOptions.Compiled);

        private string _lastError = string.Empty;

        public string GetLastError()
        {
            return _lastError;
        }

        /// <summary>The template with this id; null when there is none.</summary>
        public NotificationTemplate GetTemplate(Connection conn, int id)
        {
            return Run(() =>
            {
                return ReadTemplates(conn.Select("SELECT * FROM [NotificationTemplate] WHERE [Id]=@p0", id)).FirstOrDefault();
            });
        }

        /// <summary>
        /// The template a message of this code and transport is sent with for the tenant
        /// (partnerId null: the system template). Null when there is none.
        /// </summary>
        public NotificationTemplate GetEffectiveTemplate(Connection conn, int? partnerId, NotificationTemplateEnum templateCode,
            NotificationTransportEnum notificationType = NotificationTransportEnum.Email)
        {
            return Run(() =>
            {
                // The tenant's active template of the code, its default first.
                if (partnerId.HasValue && partnerId.Value > 0)
                {
                    NotificationTemplate tenantTemplate = FindTemplates(conn, partnerId, templateCode, notificationType, true).FirstOrDefault();
                    if (tenantTemplate != null)
                    {
                        return tenantTemplate;
                    }

                    // The voice answers a tenant set in its settings.
                    string settingsText = GetSettingsText(conn, partnerId.Value, templateCode);
                    if (!string.IsNullOrEmpty(settingsText))
                    {
                        return BuiltInTemplate(templateCode, notificationType, settingsText);
                    }
                }

                // The system template, then the built-in text.
                NotificationTemplate systemTemplate = FindTemplates(conn, null, templateCode, notificationType, true).FirstOrDefault();
                if (systemTemplate != null)
                {
                    return systemTemplate;
                }
                string body;
                if (Defaults.TryGetValue(templateCode, out body))
                {
                    return BuiltInTemplate(templateCode, notificationType, body);
                }
                return null;
            });
        }

        /// <summary>The tenant's active template of this code and transport named templateName; null when there is none.</summary>
        public NotificationTemplate GetTemplateByName(Connection conn, int partnerId, NotificationTemplateEnum templateCode,
            NotificationTransportEnum notificationType, string templateName)
        {
            return Run(() =>
            {
                return FindTemplates(conn, partnerId, templateCode, notificationType, true)
                    .FirstOrDefault(template => string.Equals(template.TemplateName, templateName, StringComparison.OrdinalIgnoreCase));
            });
        }

        /// <summary>
        /// The tenant's templates (and the system ones when the filter asks) that match the filter,
        /// by code, the default first, then by name.
        /// </summary>
        public List<NotificationTemplate> QueryTemplates(Connection conn, TemplateQueryFilter filter)
        {
            return Run(() =>
            {
                // The tenant's rows, and the system's when asked for.
                List<object> parameters = new List<object> { filter.PartnerId };
                string sql = "SELECT * FROM [NotificationTemplate] WHERE ([PartnerId]=@p0" + (filter.IncludeSystemDefaults ? " OR [PartnerId] IS NULL)" : ")");

                // Each condition the filter sets narrows the list; a code may be stored under any of its names.
                if (filter.TemplateCode.HasValue)
                {
                    string[] names = CodeNames(filter.TemplateCode.Value);
                    sql += " AND [TemplateCode] IN (" + string.Join(",", names.Select((name, index) => "@p" + (parameters.Count + index))) + ")";
                    parameters.AddRange(names);
                }
                if (filter.NotificationType.HasValue)
                {
                    sql += " AND [NotificationType]=@p" + parameters.Count;
                    parameters.Add((int)filter.NotificationType.Value);
                }
                if (filter.IsActive.HasValue)
                {
                    sql += " AND [IsActive]=@p" + parameters.Count;
                    parameters.Add(filter.IsActive.Value);
                }
                sql += " ORDER BY [TemplateCode], [IsDefault] DESC, [TemplateName], [Id]";
                return ReadTemplates(conn.Select(sql, parameters.ToArray()));
            });
        }

        /// <summary>Stores a new template (version 1); the stored row, or null (GetLastError tells why).</summary>
        public NotificationTemplate AddTemplate(Connection conn, NotificationTemplate template)
        {
            return Run(() =>
            {
                // A template of no tenant (-1, 0) is a system-wide one.
                int? partnerId = template.PartnerId.HasValue && template.PartnerId.Value > 0 ? template.PartnerId : null;
                if (template.IsDefault)
                {
                    ClearDefault(conn, partnerId, template.TemplateCode, template.NotificationType, 0);
                }
                int id = conn.Insert(
                    "INSERT INTO [NotificationTemplate] ([PartnerId],[TemplateCode],[TemplateName],[NotificationType],[Subject],[Body],[FromName],[FromAddress]," +
                    "[ContentFormat],[Priority],[IsActive],[IsDefault],[IsSystemTemplate],[Version],[CreatedByUserId],[CreatedDate]) " +
                    "VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12,1,@p13,@p14)",
                    partnerId, template.TemplateCode, template.TemplateName, (int)template.NotificationType, template.Subject, template.Body,
                    template.FromName, template.FromAddress, (int)template.ContentFormat, (int)template.Priority, template.IsActive,
                    template.IsDefault, template.IsSystemTemplate, template.CreatedByUserId, template.CreatedDate ?? DateTime.Now);
                return GetTemplate(conn, id);
            });
        }

        /// <summary>
        /// Saves a template read at template.Version; refused when it was saved since (then
        /// GetLastError tells so). On success template.Version is the new version.
        /// </summary>
        public bool UpdateTemplate(Connection conn, NotificationTemplate template)
        {
            return Run(() =>
            {
                int? partnerId = template.PartnerId.HasValue && template.PartnerId.Value > 0 ? template.PartnerId : null;
                if (template.IsDefault)
                {
                    ClearDefault(conn, partnerId, template.TemplateCode, template.NotificationType, template.Id);
                }
                int rows = conn.Execute(
                    "UPDATE [NotificationTemplate] SET [TemplateName]=@p0,[Subject]=@p1,[Body]=@p2,[FromName]=@p3,[FromAddress]=@p4,[ContentFormat]=@p5," +
                    "[Priority]=@p6,[IsActive]=@p7,[IsDefault]=@p8,[ModifiedByUserId]=@p9,[ModifiedDate]=@p10,[Version]=[Version]+1 " +
                    "WHERE [Id]=@p11 AND [Version]=@p12",
                    template.TemplateName, template.Subject, template.Body, template.FromName, template.FromAddress, (int)template.ContentFormat,
                    (int)template.Priority, template.IsActive, template.IsDefault, template.ModifiedByUserId, DateTime.Now, template.Id, template.Version);

                // No row: the template is gone or another save came first.
                if (rows != 1)
                {
                    _lastError = "The template was changed or deleted since it was read.";
                    return false;
                }
                template.Version++;
                return true;
            });
        }

        /// <summary>Deletes a tenant's template; system templates stay.</summary>
        public bool DeleteTemplate(Connection conn, int id)
        {
            return Run(() =>
            {
                int rows = conn.Execute("DELETE FROM [NotificationTemplate] WHERE [Id]=@p0 AND [IsSystemTemplate]=0", id);
                if (rows != 1)
                {
                    _lastError = "No such template, or a system template.";
                    return false;
                }
                return true;
            });
        }

        /// <summary>
        /// Gives the tenant's templates of this code and transport the texts of the system
        /// template again. False when the tenant has none or there is no system template.
        /// </summary>
        public bool ResetToSystemDefault(Connection conn, int partnerId, string templateCode, NotificationTransportEnum notificationType, int modifiedByUserId)
        {
            return Run(() =>
            {
                NotificationTemplateEnum code;
                if (partnerId <= 0 || !Enum.TryParse(templateCode, out code))
                {
                    _lastError = "Only a tenant's template can be reset.";
                    return false;
                }
                NotificationTemplate systemTemplate = FindTemplates(conn, null, code, notificationType, false).FirstOrDefault();
                if (systemTemplate == null)
                {
                    _lastError = "There is no system template " + templateCode + ".";
                    return false;
                }

                // Every template of the tenant with this code takes the system texts.
                int rows = 0;
                foreach (NotificationTemplate tenantTemplate in FindTemplates(conn, partnerId, code, notificationType, false))
                {
                    rows += conn.Execute(
                        "UPDATE [NotificationTemplate] SET [Subject]=@p0,[Body]=@p1,[FromName]=@p2,[FromAddress]=@p3,[ContentFormat]=@p4," +
                        "[ModifiedByUserId]=@p5,[ModifiedDate]=@p6,[Version]=[Version]+1 WHERE [Id]=@p7",
                        systemTemplate.Subject, systemTemplate.Body, systemTemplate.FromName, systemTemplate.FromAddress,
                        (int)systemTemplate.ContentFormat, modifiedByUserId, DateTime.Now, tenantTemplate.Id);
                }
                if (rows == 0)
                {
                    _lastError = "The tenant has no template " + templateCode + ".";
                    return false;
                }
                return true;
            });
        }

        /// <summary>The body with its placeholders filled; placeholders without a value stay as written.</summary>
        public string RenderTemplate(NotificationTemplate template, Dictionary<string, string> placeholders)
        {
            return Render(template?.Body, placeholders);
        }

        /// <summary>The subject with its placeholders filled.</summary>
        public string RenderSubject(string subject, Dictionary<string, string> placeholders)
        {
            return Render(subject, placeholders);
        }

        /// <summary>The placeholders a template of this code may hold (none for an unknown code).</summary>
        public List<PlaceholderInfo> GetPlaceholdersForTemplateCode(string templateCode)
        {
            NotificationTemplateEnum code;
            if (!Enum.TryParse(templateCode, out code))
            {
                return new List<PlaceholderInfo>();
            }
            return NotificationPlaceholders.ForTemplate(code);
        }

        /// <summary>The longest body a message of this transport may have; 0: no limit.</summary>
        public static int GetMaxBodyLength(NotificationTransportEnum notificationType)
        {
            switch (notificationType)
            {
                case NotificationTransportEnum.Sms:
                    return 160;
                case NotificationTransportEnum.Voice:
                    return 1000;
                default:
                    return 0;
            }
        }

        /// <summary>The name of a transport as the pages show it.</summary>
        public static string GetNotificationTypeDisplayName(NotificationTransportEnum notificationType)
        {
            switch (notificationType)
            {
                case NotificationTransportEnum.Email:
                    return "Email";
                case NotificationTransportEnum.Sms:
                    return "SMS";
                case NotificationTransportEnum.Voice:
                    return "Voice (IVR)";
                case NotificationTransportEnum.NotificationPush:
                    return "Push";
                default:
                    return notificationType.ToString();
            }
        }

        /// <summary>
        /// The templates of rows read from [NotificationTemplate], their code written with the
        /// name NotificationTemplateEnum gives the value (the stored name may be an alias).
        /// </summary>
        internal List<NotificationTemplate> ReadTemplates(DataTable rows)
        {
            List<NotificationTemplate> templates = RowMapper.All<NotificationTemplate>(rows);
            foreach (NotificationTemplate template in templates)
            {
                NotificationTemplateEnum code;
                if (Enum.TryParse(template.TemplateCode, out code))
                {
                    template.TemplateCode = code.ToString();
                }
            }
            return templates;
        }

        /// <summary>
        /// The templates of a tenant (null: the system's) with this code and transport, the
        /// default first, then the latest saved; activeOnly leaves out inactive ones.
        /// </summary>
        private List<NotificationTemplate> FindTemplates(Connection conn, int? partnerId, NotificationTemplateEnum templateCode,
            NotificationTransportEnum notificationType, bool activeOnly)
        {
            // The code may be stored under any of its names.
            string[] names = CodeNames(templateCode);
            List<object> parameters = new List<object> { (int)notificationType };
            string sql = "SELECT * FROM [NotificationTemplate] WHERE [NotificationType]=@p0 AND [TemplateCode] IN (" +
                         string.Join(",", names.Select((name, index) => "@p" + (index + 1))) + ")";
            parameters.AddRange(names);
            if (partnerId.HasValue)
            {
                sql += " AND [PartnerId]=@p" + parameters.Count;
                parameters.Add(partnerId.Value);
            }
            else
            {
                sql += " AND [PartnerId] IS NULL";
            }
            if (activeOnly)
            {
                sql += " AND [IsActive]=1";
            }
            sql += " ORDER BY [IsDefault] DESC, [Version] DESC, [Id] DESC";
            return ReadTemplates(conn.Select(sql, parameters.ToArray()));
        }

        /// <summary>Takes the default mark off the other templates of the same tenant, code and transport.</summary>
        private void ClearDefault(Connection conn, int? partnerId, string templateCode, NotificationTransportEnum notificationType, int exceptId)
        {
            NotificationTemplateEnum code;
            if (!Enum.TryParse(templateCode, out code))
            {
                return;
            }
            foreach (NotificationTemplate other in FindTemplates(conn, partnerId, code, notificationType, false))
            {
                if (other.Id != exceptId && other.IsDefault)
                {
                    conn.Execute("UPDATE [NotificationTemplate] SET [IsDefault]=0 WHERE [Id]=@p0", other.Id);
                }
            }
        }

        /// <summary>Every name of the code's value (the enum's aliases).</summary>
        private static string[] CodeNames(NotificationTemplateEnum templateCode)
        {
            return Enum.GetNames(typeof(NotificationTemplateEnum))
                .Where(name => (NotificationTemplateEnum)Enum.Parse(typeof(NotificationTemplateEnum), name) == templateCode)
                .ToArray();
        }

        /// <summary>The voice answer a tenant set in its settings (Send IVR Success / Failure).</summary>
        private static string GetSettingsText(Connection conn, int partnerId, NotificationTemplateEnum templateCode)
        {
            if (templateCode != NotificationTemplateEnum.NOTIFICATION_IVR_APPROVED && templateCode != NotificationTemplateEnum.NOTIFICATION_IVR_REJECT)
            {
                return null;
            }
            TablePartnerSettings settings = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, partnerId);
            return templateCode == NotificationTemplateEnum.NOTIFICATION_IVR_APPROVED ? settings?.SendIVRSuccess : settings?.SendIVRFailure;
        }

        /// <summary>A template that no row holds (id 0).</summary>
        private static NotificationTemplate BuiltInTemplate(NotificationTemplateEnum templateCode, NotificationTransportEnum notificationType, string body)
        {
            return new NotificationTemplate
            {
                TemplateCode = templateCode.ToString(),
                TemplateName = templateCode.ToString(),
                NotificationType = notificationType,
                Body = body,
                IsActive = true,
                IsDefault = true,
                IsSystemTemplate = true,
                Version = 1
            };
        }

        /// <summary>Fills the {{name}} placeholders; the names are matched whatever their case.</summary>
        private static string Render(string text, Dictionary<string, string> placeholders)
        {
            if (string.IsNullOrEmpty(text) || placeholders == null)
            {
                return text ?? string.Empty;
            }
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> pair in placeholders)
            {
                values[pair.Key] = pair.Value ?? string.Empty;
            }

            // each placeholder with a value is replaced; an unknown name stays as written
            StringBuilder rendered = new StringBuilder();
            int position = 0;
            foreach (Match match in PlaceholderPattern.Matches(text))
            {
                rendered.Append(text, position, match.Index - position);
                string value;
                if (values.TryGetValue(match.Groups[1].Value, out value))
                {
                    rendered.Append(value);
                }
                else
                {
                    rendered.Append(match.Value);
                }
                position = match.Index + match.Length;
            }
            rendered.Append(text, position, text.Length - position);
            return rendered.ToString();
        }

        /// <summary>Runs a data call, keeping the error of a failure (the result is then the type's default).</summary>
        private T Run<T>(Func<T> call)
        {
            try
            {
                _lastError = string.Empty;
                return call();
            }
            catch (Exception exception)
            {
                _lastError = exception.Message;
                return default(T);
            }
        }
    }
}
