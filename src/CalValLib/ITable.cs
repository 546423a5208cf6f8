/*
 * Contract exposing a table's row count, read-only.
 */
namespace CalValLib;

public interface ITable
{
    int NumRows { get; } 
}
