/*
 * Four outcomes; Success, listed first, is value 0 and the enum's default.
 */
namespace PelsaRia.Services;

public enum VmwareInstallerExitOutcome
{
    Success,
    RebootRequired,
    UserCanceled,
    Failed
}
