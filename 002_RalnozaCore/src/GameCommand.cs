/*
 * Immutable positional records, each implementing ICommand and carrying just the values one player
 * action needs; as records they compare by value, so two commands with equal fields are equal.
 */
using Ralnoza.Core.DayJob;
using Ralnoza.Core.Economy;

namespace Ralnoza.Core
{
    // Typed command records handed to the game state by the UI or a headless driver.

    public sealed record AlterRecordCommand(string RecordId, string Value) : ICommand;

    public sealed record BuyPartCommand(string PartId) : ICommand;

    public sealed record InstallPartCommand(string PartId) : ICommand;

    public sealed record BuySoftwareCommand(string ToolId) : ICommand;

    public sealed record ReadMailCommand(long MailId) : ICommand;

    public sealed record AcceptContractCommand(string ContractId) : ICommand;

    public sealed record CompleteContractCommand(string ContractId) : ICommand;

    public sealed record StartLaunderingCommand(long Amount, LaunderingMethod Method) : ICommand;

    public sealed record RentQpuCommand(int Qubits) : ICommand;

    /// <summary>
    /// Answer defaults to null, so a ticket can be worked without supplying one.
    /// </summary>
    public sealed record WorkTicketCommand(string TicketId, Approach Approach, int? Answer = null) : ICommand;

    public sealed record AnswerChatCommand(int Option) : ICommand;

    /// <summary>
    /// Having no fields, every EndPhaseCommand equals every other.
    /// </summary>
    public sealed record EndPhaseCommand() : ICommand;

    public sealed record ReviewStoryCommand() : ICommand;
}
