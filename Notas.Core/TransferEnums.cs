/*
 * Declares restore progress phases, import conflict choices and library restore modes.
 */
namespace Notas.Core;

public enum RestorePhase { Validating, Preparing, PreBackup, Applying, Publishing, Committing, Completed }
public enum ImportConflictPolicy { KeepBoth, Replace, Skip }
public enum LibraryRestoreMode { Add, Replace }
