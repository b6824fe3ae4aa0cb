// Stand-in for the Swiss QR bill library (SwissQRBill), written for this project from its callers
// and the Swiss QR-bill standard (SIX Implementation Guidelines). Only what the project calls.
namespace Codecrete.SwissQRBill.Generator;

/// <summary>The data of one QR bill.</summary>
public sealed class Bill
{
    public const string ReferenceTypeQrRef = "QRR";
    public const string ReferenceTypeCredRef = "SCOR";
    public const string ReferenceTypeNoRef = "NON";

    public enum QrBillStandardVersion { V2_0 }
    public enum QrDataSeparator { Lf }

    public QrBillStandardVersion Version { get; set; } = QrBillStandardVersion.V2_0;
    public SpsCharacterSet CharacterSet { get; set; } = SpsCharacterSet.ExtendedLatin;
    public QrDataSeparator Separator { get; set; } = QrDataSeparator.Lf;
    public string? Account { get; set; }
    public decimal? Amount { get; set; }
    public string Currency { get; set; } = "CHF";
    public Address? Creditor { get; set; }
    public Address? Debtor { get; set; }
    public string? UnstructuredMessage { get; set; }
    public string ReferenceType { get; set; } = ReferenceTypeNoRef;
    public string? Reference { get; set; }
    public BillFormat Format { get; set; } = new();
}

/// <summary>A structured address.</summary>
public sealed class Address
{
    public string? Name { get; set; }
    public string? Street { get; set; }
    public string? HouseNo { get; set; }
    public string? PostalCode { get; set; }
    public string? Town { get; set; }
    public string? CountryCode { get; set; }
}

/// <summary>How the bill is drawn.</summary>
public sealed class BillFormat
{
    public Language Language { get; set; } = Language.DE;
    public OutputSize OutputSize { get; set; } = OutputSize.QrBillOnly;
    public SeparatorType SeparatorType { get; set; } = SeparatorType.DashedLineWithScissors;
    public string FontFamily { get; set; } = "Liberation Sans";
    public GraphicsFormat GraphicsFormat { get; set; } = GraphicsFormat.PNG;
}

public enum Language { DE, FR, IT, RM, EN }

/// <summary>QrBillOnly: A4 page, bill at the bottom. QrBillExtraSpace: 210 × 110 mm. PaymentPartOnly: 148 × 105 mm.</summary>
public enum OutputSize { QrBillOnly, PaymentPartOnly, QrBillExtraSpace }

public enum SeparatorType { None, DashedLineWithScissors }

public enum GraphicsFormat { PNG }

public enum SpsCharacterSet { ExtendedLatin }
