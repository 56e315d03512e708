using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelnevik.Domain;

// Restoration copies are paid by a FUND: the Expedition's first, then the Founder's,
// and the Community's last.

public sealed record FundRef(string Kind, Guid? Owner)
{
    public static readonly FundRef Community = new(FrontierFunds.Community, null);
}

public static class FrontierFunds
{
    public const string Expedition = "expedition";
    public const string Founder = "founder";
    public const string Community = "community";

    public const string Credit = "credit";
    public const string Restoration = "restoration";
    public const string Refund = "refund";

    /// <summary>
    /// At most three funds, in the order they are tried. The Community fund is always present, so
    /// the list is never empty.
    /// </summary>
    public static IReadOnlyList<FundRef> Order(Guid? expedition, Guid? founderAsking)
    {
        var o = new List<FundRef>();
        if (expedition is { } e) o.Add(new FundRef(Expedition, e));
        if (founderAsking is { } f) o.Add(new FundRef(Founder, f)); // the Founder's own fund
        o.Add(FundRef.Community);                                   // the Community fund always comes last
        return o;
    }

    // The first fund with the full cost; one fund pays, no swarming.
    public static FundRef? Choose(IReadOnlyList<FundRef> order, Func<FundRef, int> balanceCents, int costCents) =>
        order.FirstOrDefault(f => balanceCents(f) >= costCents);

    // Cost has a floor of one cent, so a restoration is never free. decimal, not
    // double: money.
    public static int RestoreCostCents(long bytes, decimal usdPerGb, decimal usdPerRequest)
    {
        // A gigabyte here is 1024³ bytes, and the per-request price is added once.
        var dollars = (decimal)bytes / (1024m * 1024m * 1024m) * usdPerGb + usdPerRequest;
        // Rounding to two places before the ceiling stops a tiny decimal tail from adding a whole
        // cent. With 1 GB at 0.02 per GB plus 0.0004 per request, the cost is 2.04 cents, which
        // charges 3.
        return Math.Max(1, (int)Math.Ceiling(Math.Round(dollars * 100m, 2)));
    }

    // One dollar-figure renderer for every money line: "$0.02", "$1.00". Invariant
    // culture, so the decimal separator does not depend on the machine's culture.
    public static string Money(int cents) => ((decimal)cents / 100).ToString("$0.00", System.Globalization.CultureInfo.InvariantCulture);

    public static string Name(FundRef f) => f.Kind switch
    {
        Expedition => "the Expedition's Frontier Fund",
        Founder    => "the Founder's Frontier Fund",
        _          => "the Community Frontier Fund",
    };

    // Shown when no fund covers the cost: nothing is charged and the copy stays kept.
    public const string NothingCovers = "No Frontier Fund can cover this restoration yet, so it was not begun and nothing was spent. The preservation copy stays kept.";
}
