// Stand-in for the Swiss QR bill library (SwissQRBill), written for this project from its callers
// and the Swiss QR-bill standard (SIX Implementation Guidelines). Only what the project calls.
using System.Globalization;
using System.Text;
using Codecrete.SwissQRBill.Generator.Canvas;
using QRCoder;

namespace Codecrete.SwissQRBill.Generator;

/// <summary>The result of QRBill.Validate: the error texts and the cleaned bill.</summary>
public sealed class ValidationResult
{
    public List<string> Messages { get; } = [];
    /// <summary>
    /// Any message makes HasErrors true, because this stub records only error strings; the real
    /// ValidationResult keeps typed messages that can also be warnings, and only errors count
    /// there.
    /// </summary>
    public bool HasErrors => Messages.Count > 0;
    public Bill? CleanedBill { get; internal set; }
}

public sealed class QRBillValidationException(ValidationResult result)
    : Exception("QR bill data is invalid: " + string.Join("; ", result.Messages))
{
    public ValidationResult Result { get; } = result;
}

/// <summary>Checks, encodes and draws QR bills.</summary>
public static class QRBill
{
    public static ValidationResult Validate(Bill bill)
    {
        var result = new ValidationResult();
        var m = result.Messages;
        var account = Compact(bill.Account);
        var qrIban = false;
        if (account.Length != 21 || !(account.StartsWith("CH", StringComparison.Ordinal) || account.StartsWith("LI", StringComparison.Ordinal)))
            m.Add("account: must be a CH or LI IBAN of 21 characters");
        else if (!account.All(char.IsAsciiLetterOrDigit) || Mod97(account[4..] + account[..4]) != 1)
            m.Add("account: IBAN check digits are wrong");
        else
            qrIban = int.TryParse(account.AsSpan(4, 5), out var iid) && iid is >= 30000 and <= 31999;

        var currency = bill.Currency?.Trim() ?? "";
        if (currency is not ("CHF" or "EUR")) m.Add("currency: must be CHF or EUR");
        if (bill.Amount is { } amount && (amount < 0.01m || amount > 999_999_999.99m))
            m.Add("amount: must be between 0.01 and 999999999.99");

        var creditor = CleanAddress(bill.Creditor, "creditor", m);
        if (creditor is null) m.Add("creditor: missing");
        var debtor = CleanAddress(bill.Debtor, "debtor", m);
        // Characters outside the QR bill's permitted character set are kept unchanged here; the
        // real Validate replaces them and adds a warning.
        var message = Clean(bill.UnstructuredMessage);
        if (message?.Length > 140) m.Add("unstructuredMessage: longer than 140 characters");

        var reference = Compact(bill.Reference);
        switch (bill.ReferenceType)
        {
            case Bill.ReferenceTypeQrRef:
                if (!qrIban) m.Add("referenceType: QRR needs a QR-IBAN");
                if (reference.Length != 27 || !reference.All(char.IsAsciiDigit) || Mod10(reference[..26]) != reference[26] - '0')
                    m.Add("reference: not a valid QR reference");
                break;
            case Bill.ReferenceTypeCredRef:
                if (qrIban) m.Add("referenceType: SCOR needs an IBAN that is not a QR-IBAN");
                if (reference.Length is < 5 or > 25 || !reference.StartsWith("RF", StringComparison.Ordinal) || !reference.All(char.IsAsciiLetterOrDigit)
                    || Mod97(reference[4..] + reference[..4]) != 1)
                    m.Add("reference: not a valid creditor reference (ISO 11649)");
                break;
            case Bill.ReferenceTypeNoRef:
                if (qrIban) m.Add("referenceType: a QR-IBAN needs a QR reference");
                if (reference.Length > 0) m.Add("reference: must be empty with reference type NON");
                break;
            default:
                m.Add("referenceType: must be QRR, SCOR or NON");
                break;
        }

        result.CleanedBill = new Bill
        {
            Version = bill.Version,
            CharacterSet = bill.CharacterSet,
            Separator = bill.Separator,
            Account = account,
            Amount = bill.Amount,
            Currency = currency,
            Creditor = creditor,
            Debtor = debtor,
            UnstructuredMessage = message,
            ReferenceType = bill.ReferenceType,
            Reference = reference.Length == 0 ? null : reference,
            Format = bill.Format,
        };
        return result;
    }

    /// <summary>The text of the QR code, lines joined by "\n", from "SPC" to "EPD".</summary>
    public static string EncodeQrCodeText(Bill bill)
    {
        // This stub encodes the bill as passed, without checking it; the real method validates
        // first, throws QRBillValidationException on errors and encodes the cleaned bill with its
        // trimmed, upper-cased values.
        var lines = new List<string> { "SPC", "0200", "1", bill.Account ?? "" };
        AddAddress(lines, bill.Creditor);
        AddAddress(lines, null);
        lines.Add(bill.Amount is { } a ? a.ToString("0.00", CultureInfo.InvariantCulture) : "");
        lines.Add(bill.Currency);
        AddAddress(lines, bill.Debtor);
        lines.Add(bill.ReferenceType);
        lines.Add(bill.Reference ?? "");
        lines.Add(bill.UnstructuredMessage ?? "");
        lines.Add("EPD");
        return string.Join("\n", lines);
    }

    /// <summary>Draws the 105 mm high bill at the bottom of the canvas.</summary>
    public static void Draw(Bill bill, ICanvas canvas)
    {
        // As with EncodeQrCodeText, there is no validation here; the real Draw throws
        // QRBillValidationException for an invalid bill and draws the cleaned one.
        var t = Texts[bill.Format.Language];
        var nurZahlteil = bill.Format.OutputSize == OutputSize.PaymentPartOnly;
        var x = nurZahlteil ? 0 : 62.0;
        if (!nurZahlteil)
        {
            // Receipt: 62 mm wide, values 8 pt under headings of 6 pt.
            canvas.PutText(t[0], 5, 105 - 5 - Mm(11), 11, true);
            var y = 105 - 12.0;
            y = Section(canvas, t[2], AccountLines(bill), 5, y, 52, 6, 8);
            if (bill.Reference is { } r) y = Section(canvas, t[3], [FormatReference(r)], 5, y, 52, 6, 8);
            if (bill.Debtor is { } d) Section(canvas, t[5], AddressLines(d), 5, y, 52, 6, 8);
            else Frame(canvas, 5, y - Mm(6) - 1 - 20, 52, 20, t[6], 6);
            Amount(canvas, bill, t, 5, 37, 6, 8, 30, 10);
            canvas.PutText(t[9], 57 - canvas.TextWidth(t[9], 6, true), 20, 6, true);
        }

        // Payment part: 148 mm wide, QR code on the left, information on the right.
        canvas.PutText(t[1], x + 5, 105 - 5 - Mm(11), 11, true);
        QrCode(canvas, EncodeQrCodeText(bill), x + 5, 42);
        Amount(canvas, bill, t, x + 5, 37, 8, 10, 40, 15);
        var yy = 105 - 5.0;
        yy = Section(canvas, t[2], AccountLines(bill), x + 56, yy, 87, 8, 10);
        if (bill.Reference is { } rr) yy = Section(canvas, t[3], [FormatReference(rr)], x + 56, yy, 87, 8, 10);
        if (bill.UnstructuredMessage is { } msg) yy = Section(canvas, t[4], [msg], x + 56, yy, 87, 8, 10);
        if (bill.Debtor is { } dd) Section(canvas, t[5], AddressLines(dd), x + 56, yy, 87, 8, 10);
        else Frame(canvas, x + 56, yy - Mm(8) - 1 - 25, 65, 25, t[6], 8);

        // Only the dashed lines are drawn; the real library also prints a scissors symbol on them
        // for DashedLineWithScissors.
        if (!nurZahlteil && bill.Format.SeparatorType == SeparatorType.DashedLineWithScissors)
        {
            canvas.Line(62, 0, 62, 105, 0.2, true);
            canvas.Line(0, 105, 210, 105, 0.2, true);
        }
    }

    // Title, Konto, Referenz, Zusätzliche Informationen, Zahlbar durch, Zahlbar durch (leer), Währung, Betrag, Annahmestelle
    private static readonly Dictionary<Language, string[]> Texts = new()
    {
        [Language.DE] = ["Empfangsschein", "Zahlteil", "Konto / Zahlbar an", "Referenz", "Zusätzliche Informationen", "Zahlbar durch", "Zahlbar durch (Name/Adresse)", "Währung", "Betrag", "Annahmestelle"],
        [Language.FR] = ["Récépissé", "Section paiement", "Compte / Payable à", "Référence", "Informations supplémentaires", "Payable par", "Payable par (nom/adresse)", "Monnaie", "Montant", "Point de dépôt"],
        [Language.IT] = ["Ricevuta", "Sezione pagamento", "Conto / Pagabile a", "Riferimento", "Informazioni supplementari", "Pagabile da", "Pagabile da (nome/indirizzo)", "Valuta", "Importo", "Punto di accettazione"],
        [Language.RM] = ["Quittanza", "Part da pajament", "Conto / Pajabel a", "Referenza", "Infurmaziuns supplementaras", "Pajabel da", "Pajabel da (num/adressa)", "Valuta", "Import", "Post da consegna"],
        [Language.EN] = ["Receipt", "Payment part", "Account / Payable to", "Reference", "Additional information", "Payable by", "Payable by (name/address)", "Currency", "Amount", "Acceptance point"],
    };

    private static double Mm(int points) => points * 25.4 / 72;

    /// <summary>A heading and its values, wrapped to the width; returns the top of the next section.</summary>
    private static double Section(ICanvas c, string heading, IEnumerable<string> values, double x, double top, double width, int headingSize, int valueSize)
    {
        var y = top - Mm(headingSize);
        c.PutText(heading, x, y, headingSize, true);
        foreach (var value in values)
            foreach (var line in Wrap(c, value, width, valueSize))
            {
                y -= c.LineHeight(valueSize);
                c.PutText(line, x, y, valueSize, false);
            }
        return y - Mm(valueSize) - 1;
    }

    private static List<string> Wrap(ICanvas c, string text, double width, int size)
    {
        var lines = new List<string>();
        var line = "";
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var probe = line.Length == 0 ? word : line + " " + word;
            if (line.Length > 0 && c.TextWidth(probe, size, false) > width)
            {
                lines.Add(line);
                probe = word;
            }
            line = probe;
        }
        if (line.Length > 0) lines.Add(line);
        return lines;
    }

    /// <summary>A heading with an empty framed box under it.</summary>
    private static void Frame(ICanvas c, double x, double y, double width, double height, string heading, int headingSize)
    {
        c.PutText(heading, x, y + height + 1, headingSize, true);
        Box(c, x, y, width, height);
    }

    private static void Box(ICanvas c, double x, double y, double width, double height)
    {
        c.Line(x, y, x + width, y, 0.2);
        c.Line(x + width, y, x + width, y + height, 0.2);
        c.Line(x + width, y + height, x, y + height, 0.2);
        c.Line(x, y + height, x, y, 0.2);
    }

    private static void Amount(ICanvas c, Bill bill, string[] t, double x, double top, int headingSize, int valueSize, double boxWidth, double boxHeight)
    {
        var betragX = x + (headingSize == 6 ? 12 : 14);
        var y = top - Mm(headingSize);
        c.PutText(t[7], x, y, headingSize, true);
        c.PutText(t[8], betragX, y, headingSize, true);
        y -= c.LineHeight(valueSize) + 0.5;
        c.PutText(bill.Currency, x, y, valueSize, false);
        if (bill.Amount is { } a)
            c.PutText(a.ToString("#,##0.00", CultureInfo.InvariantCulture).Replace(',', ' '), betragX, y, valueSize, false);
        else
            Box(c, x + (headingSize == 6 ? 52 : 46) - boxWidth, top - Mm(headingSize) - 1.5 - boxHeight, boxWidth, boxHeight);
    }

    private static IEnumerable<string> AccountLines(Bill bill)
    {
        yield return Blocks(bill.Account ?? "", 4);
        if (bill.Creditor is { } a)
            foreach (var line in AddressLines(a)) yield return line;
    }

    private static IEnumerable<string> AddressLines(Address a)
    {
        yield return a.Name ?? "";
        var street = $"{a.Street} {a.HouseNo}".Trim();
        if (street.Length > 0) yield return street;
        var town = $"{a.PostalCode} {a.Town}".Trim();
        yield return a.CountryCode is "CH" or null ? town : $"{a.CountryCode} - {town}";
    }

    private static string FormatReference(string r) =>
        r.StartsWith("RF", StringComparison.Ordinal) ? Blocks(r, 4) : r.Length == 27 ? r[..2] + " " + Blocks(r[2..], 5) : r;

    private static string Blocks(string s, int size)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < s.Length; i++)
        {
            if (i > 0 && i % size == 0) sb.Append(' ');
            sb.Append(s[i]);
        }
        return sb.ToString();
    }

    /// <summary>The 46 × 46 mm QR code (error correction M) with the 7 × 7 mm Swiss cross in its middle.</summary>
    private static void QrCode(ICanvas c, string text, double x, double y)
    {
        using var data = QRCodeGenerator.GenerateQrCode(text, QRCodeGenerator.ECCLevel.M, forceUtf8: true);
        const int rand = 4;
        var matrix = data.ModuleMatrix;
        var n = matrix.Count - 2 * rand;
        var modul = 46.0 / n;
        for (var row = 0; row < n; row++)
        {
            var bits = matrix[row + rand];
            for (var col = 0; col < n; col++)
            {
                if (!bits[col + rand]) continue;
                // Dark runs in a row are drawn as one rectangle.
                var start = col;
                while (col + 1 < n && bits[col + 1 + rand]) col++;
                c.FillRectangle(x + start * modul, y + 46 - (row + 1) * modul, (col - start + 1) * modul, modul);
            }
        }
        var mx = x + 23;
        var my = y + 23;
        c.FillRectangle(mx - 3.5, my - 3.5, 7, 7, white: true);
        c.FillRectangle(mx - 3, my - 3, 6, 6);
        c.FillRectangle(mx - 0.6, my - 1.95, 1.2, 3.9, white: true);
        c.FillRectangle(mx - 1.95, my - 0.6, 3.9, 1.2, white: true);
    }

    private static void AddAddress(List<string> lines, Address? a)
    {
        if (a is null)
        {
            lines.AddRange(Enumerable.Repeat("", 7));
            return;
        }
        lines.AddRange(["S", a.Name ?? "", a.Street ?? "", a.HouseNo ?? "", a.PostalCode ?? "", a.Town ?? "", a.CountryCode ?? ""]);
    }

    /// <summary>Checks an address and returns it cleaned; null stays null.</summary>
    private static Address? CleanAddress(Address? a, string role, List<string> m)
    {
        if (a is null) return null;
        var cleaned = new Address
        {
            Name = Clean(a.Name),
            Street = Clean(a.Street),
            HouseNo = Clean(a.HouseNo),
            PostalCode = Clean(a.PostalCode),
            Town = Clean(a.Town),
            CountryCode = Clean(a.CountryCode)?.ToUpperInvariant(),
        };
        if (cleaned.Name is null) m.Add($"{role}.name: missing");
        if (cleaned.PostalCode is null) m.Add($"{role}.postalCode: missing");
        if (cleaned.Town is null) m.Add($"{role}.town: missing");
        if (cleaned.CountryCode is not { Length: 2 } cc || !cc.All(char.IsAsciiLetterUpper)) m.Add($"{role}.countryCode: must be two letters");
        Length(m, $"{role}.name", cleaned.Name, 70);
        Length(m, $"{role}.street", cleaned.Street, 70);
        Length(m, $"{role}.houseNo", cleaned.HouseNo, 16);
        Length(m, $"{role}.postalCode", cleaned.PostalCode, 16);
        Length(m, $"{role}.town", cleaned.Town, 35);
        return cleaned;
    }

    private static void Length(List<string> m, string field, string? value, int max)
    {
        // An overlong field is an error in this stub; the real library shortens such address
        // fields to the limit and reports only a warning.
        if (value?.Length > max) m.Add($"{field}: longer than {max} characters");
    }

    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static string Compact(string? s) => string.Concat((s ?? "").Where(ch => !char.IsWhiteSpace(ch))).ToUpperInvariant();

    private static int Mod97(string s)
    {
        var r = 0;
        foreach (var ch in s)
        {
            var v = char.IsAsciiDigit(ch) ? ch - '0' : ch - 'A' + 10;
            r = (v >= 10 ? r * 100 + v : r * 10 + v) % 97;
        }
        return r;
    }

    private static readonly int[] Mod10Table = [0, 9, 4, 6, 8, 2, 7, 1, 3, 5];

    private static int Mod10(string digits)
    {
        var carry = 0;
        foreach (var ch in digits) carry = Mod10Table[(carry + ch - '0') % 10];
        return (10 - carry) % 10;
    }
}
