/*
 * Lists named points inside migration journal writes, apply execution and transaction rollback.
 * Each name marks the step already done and the step still ahead, such as after a temporary file
 * is flushed but before its rename.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Dramenex.Contracts;
using Dramenex.NativeProcessIsolation;
using Microsoft.Win32.SafeHandles;

namespace Dramenex.ServiceCatalog;

internal enum ExtensionStateMigrationFaultPoint
{
    // Migration journal write.
    AfterJournalTemporaryFlushedBeforeRename,
    AfterJournalRenameBeforeReturn,

    // Apply execution.
    AfterIntentPersisted,
    AfterTemporaryFileFlushedBeforeJournal,
    AfterTemporaryStatusPersisted,
    AfterDestinationRenameBeforeJournal,
    AfterActionStatusPersisted,

    // Transaction rollback.
    BeforeCandidateRename,
    AfterCandidateRenameBeforeJournal,
    AfterRollbackIntentPersisted,
    BeforeRollbackCandidateDelete,
}
