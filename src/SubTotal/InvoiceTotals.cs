using System.Collections.Generic;
using System.Linq;

namespace SubTotal;

/// <summary>
/// Class to split an invoice into individual lines for display.
/// </summary>
sealed class InvoiceTotals {
    /// <summary>
    /// Lines are appended in display order; the net and gross branches produce the same kinds of
    /// rows but in a different sequence.
    /// </summary>
    public List<InvoiceTotalLine> Lines { get; } = new();
    public InvoiceTotals(Invoice invoice) {
        // Any TaxMode other than 0 is treated as tax-inclusive pricing.
        if (invoice.InvoiceType.TaxMode == InvoiceType.TaxModeType.EXCLUSIVE) {
            InitNetInvoice(invoice);
        } else {
            InitGrossInvoice(invoice);
        }
    }

    private void InitNetInvoice(Invoice invoice) {
        // Sum up all line items
        var position_sum = invoice.Items.Sum(x => x.Total);
        // Sum up discounts and taxes
        decimal discount_sum = 0;
        decimal taxes_sum = 0;
        // Discount rows
        if (invoice.Discounts.Count > 0) {
            // The item sum row is shown only when discounts follow it, so the reader can see what
            // the percentages apply to.
            Lines.Add(new InvoiceTotalLine(invoice,position_sum, InvoiceTotalLineType.LineItemSum));
            Lines.AddRange(invoice.Discounts.Select(x => {

                // Discounts are always in decrement
                var discount = Helper.Round(position_sum * -0.01M * x.Value);

                // Each discount is taken from the undiscounted item sum, so two discounts of 10%
                // give 20% off, not 19%.
                discount_sum += discount;
                return new InvoiceTotalLine(invoice,discount, InvoiceTotalLineType.Discount) { Adjustment = x };
            }));
}
        // Sum of net invoice net amount comes here
        var netAmount = position_sum + discount_sum;
        // Taxes
        var taxGroups = from item in invoice.Items
                        group item by item.TaxPercent into itemGroup
                        where itemGroup.Key != 0M
                        orderby itemGroup.Key
                        select itemGroup;
        if (taxGroups.Any() || invoice.Taxes.Count > 0) {
            // The subtotal row is added only when at least one tax row will follow; items at 0%
            // tax produce no tax row.
            Lines.Add(new InvoiceTotalLine(invoice,netAmount, InvoiceTotalLineType.Subtotal));
        }

        // After adding discounts we reduce the taxes proportionally
        var allDiscountFactor = 1M - 0.01M * invoice.Discounts.Sum(x => x.Value);

        // Example: items of 100 at 19% with a 10% discount give 100 * 0.9 * 0.19 = 17.10. The
        // factor is applied before rounding, so it can differ by a cent from the rounded discount
        // rows.
        Lines.AddRange(taxGroups.Select(taxGroup => {
            var value = Helper.Round(taxGroup.Sum(x => x.Total) * allDiscountFactor * 0.01M * taxGroup.Key);
            taxes_sum += value;
            return new InvoiceTotalLine(invoice,value,InvoiceTotalLineType.Tax) { TaxGroupValue = taxGroup.Key };
        }));
        // Additional taxes are calculated from the total
        Lines.AddRange(invoice.Taxes.Select(x => {
            // Additional taxes use the discounted net amount of all items, including those at 0%
            // item tax.
            var value = Helper.Round(netAmount * 0.01M * x.Value);
            taxes_sum += value;
            return new InvoiceTotalLine(invoice,value, InvoiceTotalLineType.Tax) { Adjustment = x };
        }));
        // With no items and ShowLineTotal false, GrandTotal stays 0 and no total row is added.
        if (position_sum != 0M || invoice.ShowLineTotal) {
            Lines.Add(new InvoiceTotalLine(invoice,GrandTotal = netAmount + taxes_sum, InvoiceTotalLineType.GrandTotal));
        }
    }

    private void InitGrossInvoice(Invoice invoice) {
        // Sum up all line items
        var position_sum = invoice.Items.Sum(x => x.Total);
        // Sum up discounts and taxes
        decimal discount_sum = 0;
        decimal taxes_sum = 0;
        // Discount rows
        if (invoice.Discounts.Count > 0) {
            // Discounts apply to gross amounts here, the same way as in the net branch.
            Lines.Add(new InvoiceTotalLine(invoice,position_sum, InvoiceTotalLineType.LineItemSum));
            Lines.AddRange(invoice.Discounts.Select(x => {
                // Discounts are always in decrement
                var discount = Helper.Round(position_sum * -0.01M * x.Value);

                discount_sum += discount;
                return new InvoiceTotalLine(invoice,discount, InvoiceTotalLineType.Discount) { Adjustment = x };
            }));
        }
        // This is the invoice sum after discounts
        if (position_sum != 0M || invoice.ShowLineTotal) {
            // In gross mode the discounted sum already includes tax, so it is the grand total and
            // taxes are extracted from it afterwards.
            Lines.Add(new InvoiceTotalLine(invoice,GrandTotal = position_sum + discount_sum, InvoiceTotalLineType.GrandTotal));
        }
        // Taxes
        var allDiscountFactor = 1M - 0.01M * invoice.Discounts.Sum(x => x.Value);
        // Rates of additional invoice taxes (not the item taxes p.ex.)
        var allTaxesRates = invoice.Taxes.Sum(x => x.Value);
        var taxGroups = from item in invoice.Items
                        group item by item.TaxPercent;
        // If the sum of all taxes is -100 we raise an error
        if (taxGroups.Any(x => x.Key + allTaxesRates == -100M)) {
            Lines.Add(new InvoiceTotalLine(invoice, 0M, InvoiceTotalLineType.InvalidTax));
            return;
        }
        // Zero-rate groups are left out of the item tax rows but still count toward the additional
        // taxes below.
        Lines.AddRange(taxGroups.Where(tg => tg.Key != 0M).OrderBy(tg => tg.Key).Select(tg => {
            var sum = tg.Sum(x => x.Total) * allDiscountFactor;
            var sumRate = tg.Key + allTaxesRates;
            // sumRate can be zero if the additional taxes cancel out the item tax rate
            var value = Helper.Round(sumRate == 0M ? sum * 0.01M * tg.Key : (sum - sum / (1M + 0.01M * sumRate)) * (tg.Key / sumRate));
            taxes_sum += value;
            return new InvoiceTotalLine(invoice, value, InvoiceTotalLineType.Tax) { TaxGroupValue = tg.Key };
        }));
        // Additional taxes
        Lines.AddRange(invoice.Taxes.Select(x => {
            var value = Helper.Round(taxGroups.Sum(tg => {
                var sum = tg.Sum(y => y.Total) * allDiscountFactor;
                var sumRate = tg.Key + allTaxesRates;

                // The same extraction, with this tax's share taken from every item group and
                // summed before rounding.
                return sumRate == 0M ? sum * 0.01M * x.Value : (sum - sum / (1M + 0.01M * sumRate)) * (x.Value / sumRate);
            }));
            taxes_sum += value;
            return new InvoiceTotalLine(invoice, value, InvoiceTotalLineType.Tax) { Adjustment = x };
        }));

        // Only show lines if there's more than just one invoice tax rate with a value of 0
        if (taxGroups.Any(x => x.Key != 0M) || invoice.Taxes.Count > 0) {
            // The subtotal is derived from the rounded tax rows, so subtotal plus taxes always
            // equals the grand total exactly.
            Lines.Add(new InvoiceTotalLine(invoice,GrandTotal - taxes_sum, InvoiceTotalLineType.Subtotal));
        }
    }
    /// <summary>
    /// Set only when a grand total row is added; otherwise it keeps its default of 0.
    /// </summary>
    public decimal GrandTotal { get; set; }
}
