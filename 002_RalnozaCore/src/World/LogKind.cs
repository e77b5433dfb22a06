namespace Ralnoza.Core.World;

public enum LogKind
{
    /// <summary>
    /// Implicit values follow declaration order; new log kinds belong after QuantumJob so stored
    /// entries keep their meaning.
    /// </summary>
    Connection,
    Login,
    AuthFailed,
    Intrusion,
    FileCopied,
    FileDeleted,
    FileUploaded,
    RecordChanged,

    /// <summary>Work the host ran for you on itself - the points tool.</summary>
    QuantumJob,
}
