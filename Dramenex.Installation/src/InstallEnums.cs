/*
 * Enumerations describing an install run: its mode, the product it targets, the kinds of step a
 * plan can hold, and each step's status. Every member has an explicit number, so existing values
 * stay the same if members are reordered or added.
 */
namespace Dramenex.Installation;

public enum InstallMode
{
    Install = 0,
    Repair = 1,
    Update = 2,
    Uninstall = 3
}

public enum InstallProduct
{
    Dramenex = 0,
    DramenexCode = 1
}

public enum InstallStepKind
{
    DetectExistingInstall = 0,
    CreateDirectory = 1,
    BackupFile = 2,
    CopyFile = 3,
    WriteState = 4,
    SeedHomeConfig = 5,
    ConfigureAutostart = 6,
    LaunchCellHost = 7,
    LaunchDramenexCodeApp = 8,
    LaunchDesktopApp = 9,
    RemoveFiles = 10,
    CopyDirectory = 11,
    SeedBundledHomeConfig = 12,
    InitializeDatabase = 13,
    StartBundledStack = 14,
    CreateDesktopShortcut = 15,
    BackupDirectory = 16,
    RegisterProductProtocol = 17
}

public enum InstallStepStatus
{
    Pending = 0,
    Running = 1,
    Succeeded = 2,
    Skipped = 3,
    Failed = 4,
    RolledBack = 5
}
