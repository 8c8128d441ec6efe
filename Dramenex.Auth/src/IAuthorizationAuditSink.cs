/*
 * Receives authorization audit records one at a time through a synchronous Record call that
 * returns nothing.
 */
namespace Dramenex.Auth;

public interface IAuthorizationAuditSink
{
    void Record(AuthorizationAuditRecord record);
}
