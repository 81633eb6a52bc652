/*
 * Pairs basic limit rules with advanced network rules in one immutable record.
 */
namespace ArusLimit
{
    internal sealed record ServiceRules(LimitRule[] Basic, NetworkRule[] Advanced);
}
