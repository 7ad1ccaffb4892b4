/*
 * Plans, as pure data, how to set and later undo the registry value named by ValueName, while the
 * caller does the actual reads and writes. PlanInstall takes the backup and current-value state
 * and returns the target value plus whether to record a backup. PlanRestore takes the recorded
 * backup and says whether to delete the value, write back the old one, or do nothing.
 */
namespace ValroVio.Protocol;

public readonly record struct SoftwareSasInstallPlan(
    bool ShouldRecordBackup,
    bool BackupPreviouslyExisted,
    int BackupPreviousValue,
    int TargetValue);

public readonly record struct SoftwareSasRestorePlan(
    bool ShouldModifyRegistry,
    bool ShouldDeleteValue,
    int RestoreValue);

/// <summary>
/// HKLM SoftwareSASGeneration。初回 install 時のみ前値を記録し、restore は未インストール時に no-op。
/// connect のたびの再 install で必ずバックアップを上書きしない。
/// </summary>
public static class SoftwareSasPolicy
{
    public const string PolicySubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    public const string ValueName = "SoftwareSASGeneration";
    public const int ServicesAllowedValue = 1;
    /// <summary>HKLM key holding the recorded backup: DWORDs Recorded, Existed and Value.</summary>
    public const string BackupSubKey = @"SOFTWARE\ValroVio\SoftwareSASBackup";

    public static SoftwareSasInstallPlan PlanInstall(
        bool backupAlreadyRecorded,
        bool currentExists,
        int currentValue)
    {
        // An existing backup is kept, so repeated installs never replace the original value with
        // the one set here; the backup fields stay zero because ShouldRecordBackup is false.
        if (backupAlreadyRecorded)
        {
            return new SoftwareSasInstallPlan(
                ShouldRecordBackup: false,
                BackupPreviouslyExisted: false,
                BackupPreviousValue: 0,
                TargetValue: ServicesAllowedValue);
        }

        // A missing value gives Existed false and Value 0, while a value present as 0 gives
        // Existed true and Value 0, so Existed alone tells the cases apart.
        return new SoftwareSasInstallPlan(
            ShouldRecordBackup: true,
            BackupPreviouslyExisted: currentExists,
            BackupPreviousValue: currentExists ? currentValue : 0,
            TargetValue: ServicesAllowedValue);
    }

    public static SoftwareSasRestorePlan PlanRestore(
        bool backupRecorded,
        bool previouslyExisted,
        int previousValue)
    {
        // With no recorded backup there is nothing to undo, so the registry is left untouched.
        if (!backupRecorded)
            return new SoftwareSasRestorePlan(
                ShouldModifyRegistry: false,
                ShouldDeleteValue: false,
                RestoreValue: 0);

        // The value did not exist before install, so restore removes it instead of writing 0.
        if (!previouslyExisted)
            return new SoftwareSasRestorePlan(
                ShouldModifyRegistry: true,
                ShouldDeleteValue: true,
                RestoreValue: 0);

        return new SoftwareSasRestorePlan(
            ShouldModifyRegistry: true,
            ShouldDeleteValue: false,
            RestoreValue: previousValue);
    }
}
