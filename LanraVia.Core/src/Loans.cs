/*
 * Models a loan and builds a French amortization schedule from its principal, annual percentage
 * rate and term. Installment gives the fixed monthly payment, and Schedule steps through the
 * months using it. The balance and interest queries rebuild the whole schedule on each call.
 * FromJson falls back to zero months and to default account and category values when those fields
 * are absent.
 */
namespace LanraVia.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

/// <summary>Una riga del piano di ammortamento di un prestito o mutuo.</summary>
public sealed record LoanPayment(int Number, DateTime Date, decimal Amount, decimal Interest, decimal Principal, decimal Remaining);

/// <summary>Un prestito o mutuo.</summary>
public sealed record Loan
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public decimal Principal { get; init; }
    public decimal AnnualRate { get; init; }
    public int Months { get; init; }
    public DateTime FirstPayment { get; init; }
    public string AccountId { get; init; } = Account.MainId;
    public string CategoryId { get; init; } = "casa";
    public Guid? RecurringRuleId { get; init; }

    /// <summary>
    /// AnnualRate is a yearly percentage, so dividing by 1200 gives the monthly fraction; for
    /// example, 6 becomes 0.005.
    /// </summary>
    private decimal MonthlyRate => AnnualRate / 1200m;

    /// <summary>Rata del mese, arrotondata al centesimo.</summary>
    public decimal Installment
    {
        get
        {
            // With no term, the whole principal is due as one payment.
            if (Months <= 0) return Principal;
            if (AnnualRate <= 0) return Dec.Cents(Principal / Months);
            var r = Dec.ToDouble(MonthlyRate);
            // Standard annuity formula P·r/(1−(1+r)^−n), computed in double; for example, P=1000,
            // r=0.01 and n=12 give about 88.85.
            var annuity = Dec.ToDouble(Principal) * r / (1 - Math.Pow(1 + r, -Months));
            return Dec.Cents(Dec.FromDouble(annuity));
        }
    }

    /// <summary>Piano di ammortamento alla francese.</summary>
    public List<LoanPayment> Schedule()
    {
        var remaining = Principal;
        var rows = new List<LoanPayment>();
        var payment = Installment;
        // Runs at least once, so Months <= 0 still yields a single row.
        for (var n = 1; n <= Math.Max(Months, 1); n++)
        {
            var date = FirstPayment.AddMonths(n - 1);
            var interest = Dec.Cents(remaining * MonthlyRate);
            var principal = payment - interest;
            // The final row, or a row that would overshoot, pays exactly what remains. This brings
            // the balance to zero despite cent rounding, so that row's Amount can differ from
            // Installment.
            if (n == Math.Max(Months, 1) || principal > remaining) principal = remaining;
            remaining -= principal;
            rows.Add(new LoanPayment(n, date, principal + interest, interest, principal, remaining));
        }
        return rows;
    }

    public decimal RemainingAt(DateTime date) => RemainingAt(date, Schedule());

    /// <summary>
    /// Before the first payment date no row matches, so the full Principal is returned.
    /// </summary>
    internal decimal RemainingAt(DateTime date, List<LoanPayment> schedule)
        => schedule.LastOrDefault(p => p.Date <= date)?.Remaining ?? Principal;

    public decimal InterestPaid(DateTime through) =>
        Schedule().Where(p => p.Date <= through).Sum(p => p.Interest);

    public decimal TotalInterest() => Schedule().Sum(p => p.Interest);

    /// <summary>
    /// Matches the date of the last row produced by Schedule.
    /// </summary>
    public DateTime LastPayment() => FirstPayment.AddMonths(Math.Max(Months, 1) - 1);

    public JsonObject ToJson() => J.Obj(
        ("id", J.Id(Id)), ("name", J.Str(Name)), ("principal", J.Amount(Principal)),
        ("annualRate", J.Amount(AnnualRate)), ("months", J.Int(Months)),
        ("firstPayment", J.Date(FirstPayment)), ("accountID", J.Str(AccountId)),
        ("categoryID", J.Str(CategoryId)), ("recurringRuleID", J.OptId(RecurringRuleId)));

    public static Loan FromJson(JsonObject json) => new()
    {
        Id = J.ReqId(json, "id"),
        Name = J.ReqStr(json, "name"),
        Principal = J.ReqAmount(json, "principal"),
        AnnualRate = J.ReqAmount(json, "annualRate"),
        Months = J.GetInt(json, "months") ?? 0,
        FirstPayment = J.ReqDate(json, "firstPayment"),
        AccountId = J.GetStr(json, "accountID") ?? Account.MainId,
        CategoryId = J.GetStr(json, "categoryID") ?? "casa",
        RecurringRuleId = J.GetId(json, "recurringRuleID"),
    };
}
