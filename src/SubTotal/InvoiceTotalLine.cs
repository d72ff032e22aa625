/*
 * Holds one display row of an invoice's totals block. It pairs an invoice with an amount and a row
 * kind, and works out the row's caption and formatted amount from the invoice type's labels or
 * from the attached adjustment.
 */
namespace SubTotal;

sealed class InvoiceTotalLine {
    public InvoiceTotalLine(Invoice invoice,decimal value, InvoiceTotalLineType type) {
        Invoice = invoice;
        Value = value;
        Type = type;
    }
    public Invoice Invoice { get; }
    public string Title {
        get {
            // Tax rows without an adjustment are per-rate item tax groups and show TaxGroupValue.
            // Discount rows always read Adjustment directly.
            return Type switch {
                InvoiceTotalLineType.GrandTotal => Invoice.InvoiceType.TotalSum,
                InvoiceTotalLineType.Subtotal => Invoice.InvoiceType.SubTotal,
                InvoiceTotalLineType.Tax =>  Adjustment == null ? $"{Invoice.InvoiceType.Tax} ({TaxGroupValue}%)" : $"{Adjustment.Name} ({Adjustment.Value}%)",
                InvoiceTotalLineType.Discount => $"{Adjustment.Name} ({Adjustment.Value}%)",
                InvoiceTotalLineType.LineItemSum => Invoice.InvoiceType.LineItemSum,
                InvoiceTotalLineType.InvalidTax => "Invalid tax rates",
                _ => throw new System.ArgumentOutOfRangeException(nameof(Type)),
            };
        }
    }
    public decimal Value { get; set; }
    public decimal TaxGroupValue { get; set; }
    public string Value_Formatted {
        get {
            // InvalidTax rows carry no usable amount, so a placeholder is shown instead.
            return Type == InvoiceTotalLineType.InvalidTax ? "---" : Helper.FormatPrice(Value, Invoice);
        }
    }
    public InvoiceTotalLineType Type { get; set; }
    public InvoiceAdjustment Adjustment { get; set; }

    public void Remove() {
        DatabaseHelper.DeleteAdjustment(Adjustment, Invoice);
    }
    public bool IsAdjustment => Adjustment != null;
}
