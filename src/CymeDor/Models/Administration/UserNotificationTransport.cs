/*
 * Lists user notification channels: none is zero, email one, sms two.
 */
namespace CymeDor.Models.Administration;

public enum UserNotificationTransport
{
    none,
    email,
    sms
}
