/*
 * Lists a contract's four states; unassigned values run from 0 upward in declared order.
 */
namespace Ralnoza.Core.Contracts;

public enum ContractState
{
    Offered,
    Accepted,
    Completed,
    Failed,
}
