/*
 * Three-way choice for deleted items: exclude them, only them, or either.
 */
namespace Lookback.Core;

public enum DeletedFilter
{
    Exclude,
    Only,
    Any,
}
