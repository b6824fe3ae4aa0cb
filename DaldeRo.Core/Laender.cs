/*
 * Turns a country code as typed or imported into the form the lookup table uses, then answers
 * whether that form is known and what its German name is. All three methods share the static Namen
 * table, whose lookups are exact and case-sensitive, so a raw value must pass through Normalisiert
 * before IstGueltig or Name: "de" alone is not valid, but Normalisiert("de") gives "DE", which is.
 * Normalisiert itself never consults the table, so it can return a code the table lacks, and only
 * IstGueltig tells. Name falls back to the code it was given, so an unknown code is shown
 * unchanged rather than failing.
 */
namespace DaldeRo.Core;

/// <summary>
/// Die Ländercodes nach ISO 3166-1 (zwei Buchstaben) mit ihren deutschen Namen.
/// </summary>
public static class Laender
{
    /// <summary>
    /// Getrimmt und gross geschrieben, "" für null. Die alten Kürzel vor der PLZ (D, A, F, I, FL)
    /// werden zu DE, AT, FR, IT und LI; so liest auch Spalten.PlzOrtTrennen das Kürzel vor der PLZ.
    /// </summary>
    public static string Normalisiert(string? code)
    {
        // Null becomes "" before trimming, so the method never throws, and an empty or blank input
        // comes back as "". Upper-casing uses the invariant culture, so the result does not depend
        // on the machine's language settings. For example, " fl " becomes "FL" here and then "LI"
        // below.
        var c = (code ?? "").Trim().ToUpperInvariant();
        // Only these five exact values are rewritten; every other string, valid or not, passes
        // through as it is. Thus "D" gives "DE", "CH" stays "CH", and "XX" or "DEU" come back
        // unchanged and then fail IstGueltig. A longer form such as "D-" is not matched, because
        // the comparison is against the whole trimmed string.
        return c switch
        {
            "D" => "DE",
            "A" => "AT",
            "F" => "FR",
            "I" => "IT",
            "FL" => "LI",
            _ => c,
        };
    }

    /// <summary>
    /// Checks the code as given, without trimming or upper-casing, against the table's keys with
    /// the dictionary's default case-sensitive comparison: "DE" is valid, "de" and " DE" are not.
    /// The null test comes first because Dictionary.ContainsKey throws on a null key; here null
    /// simply gives false.
    /// </summary>
    public static bool IstGueltig(string? code) => code is not null && Namen.ContainsKey(code);

    /// <summary>Der deutsche Name des Landes; ein unbekannter Code bleibt, wie er ist.</summary>
    public static string Name(string code) => Namen.TryGetValue(code, out var name) ? name : code;

    private static readonly Dictionary<string, string> Namen = new()
    {
        ["AD"] = "Andorra", ["AE"] = "Vereinigte Arabische Emirate", ["AF"] = "Afghanistan", ["AG"] = "Antigua und Barbuda",
        ["AI"] = "Anguilla", ["AL"] = "Albanien", ["AM"] = "Armenien", ["AO"] = "Angola", ["AQ"] = "Antarktis",
        ["AR"] = "Argentinien", ["AS"] = "Amerikanisch-Samoa", ["AT"] = "Österreich", ["AU"] = "Australien", ["AW"] = "Aruba",
        ["AX"] = "Ålandinseln", ["AZ"] = "Aserbaidschan", ["BA"] = "Bosnien und Herzegowina", ["BB"] = "Barbados",
        ["BD"] = "Bangladesch", ["BE"] = "Belgien", ["BF"] = "Burkina Faso", ["BG"] = "Bulgarien", ["BH"] = "Bahrain",
        ["BI"] = "Burundi", ["BJ"] = "Benin", ["BL"] = "St. Barthélemy", ["BM"] = "Bermuda", ["BN"] = "Brunei Darussalam",
        ["BO"] = "Bolivien", ["BQ"] = "Karibische Niederlande", ["BR"] = "Brasilien", ["BS"] = "Bahamas", ["BT"] = "Bhutan",
        ["BV"] = "Bouvetinsel", ["BW"] = "Botsuana", ["BY"] = "Belarus", ["BZ"] = "Belize", ["CA"] = "Kanada",
        ["CC"] = "Kokosinseln", ["CD"] = "Kongo-Kinshasa", ["CF"] = "Zentralafrikanische Republik", ["CG"] = "Kongo-Brazzaville",
        ["CH"] = "Schweiz", ["CI"] = "Côte d’Ivoire", ["CK"] = "Cookinseln", ["CL"] = "Chile", ["CM"] = "Kamerun",
        ["CN"] = "China", ["CO"] = "Kolumbien", ["CR"] = "Costa Rica", ["CU"] = "Kuba", ["CV"] = "Cabo Verde",
        ["CW"] = "Curaçao", ["CX"] = "Weihnachtsinsel", ["CY"] = "Zypern", ["CZ"] = "Tschechien", ["DE"] = "Deutschland",
        ["DJ"] = "Dschibuti", ["DK"] = "Dänemark", ["DM"] = "Dominica", ["DO"] = "Dominikanische Republik", ["DZ"] = "Algerien",
        ["EC"] = "Ecuador", ["EE"] = "Estland", ["EG"] = "Ägypten", ["EH"] = "Westsahara", ["ER"] = "Eritrea",
        ["ES"] = "Spanien", ["ET"] = "Äthiopien", ["FI"] = "Finnland", ["FJ"] = "Fidschi", ["FK"] = "Falklandinseln",
        ["FM"] = "Mikronesien", ["FO"] = "Färöer", ["FR"] = "Frankreich", ["GA"] = "Gabun", ["GB"] = "Vereinigtes Königreich",
        ["GD"] = "Grenada", ["GE"] = "Georgien", ["GF"] = "Französisch-Guayana", ["GG"] = "Guernsey", ["GH"] = "Ghana",
        ["GI"] = "Gibraltar", ["GL"] = "Grönland", ["GM"] = "Gambia", ["GN"] = "Guinea", ["GP"] = "Guadeloupe",
        ["GQ"] = "Äquatorialguinea", ["GR"] = "Griechenland", ["GS"] = "Südgeorgien und die Südlichen Sandwichinseln",
        ["GT"] = "Guatemala", ["GU"] = "Guam", ["GW"] = "Guinea-Bissau", ["GY"] = "Guyana", ["HK"] = "Hongkong",
        ["HM"] = "Heard und McDonaldinseln", ["HN"] = "Honduras", ["HR"] = "Kroatien", ["HT"] = "Haiti", ["HU"] = "Ungarn",
        ["ID"] = "Indonesien", ["IE"] = "Irland", ["IL"] = "Israel", ["IM"] = "Isle of Man", ["IN"] = "Indien",
        ["IO"] = "Britisches Territorium im Indischen Ozean", ["IQ"] = "Irak", ["IR"] = "Iran", ["IS"] = "Island",
        ["IT"] = "Italien", ["JE"] = "Jersey", ["JM"] = "Jamaika", ["JO"] = "Jordanien", ["JP"] = "Japan", ["KE"] = "Kenia",
        ["KG"] = "Kirgisistan", ["KH"] = "Kambodscha", ["KI"] = "Kiribati", ["KM"] = "Komoren", ["KN"] = "St. Kitts und Nevis",
        ["KP"] = "Nordkorea", ["KR"] = "Südkorea", ["KW"] = "Kuwait", ["KY"] = "Kaimaninseln", ["KZ"] = "Kasachstan",
        ["LA"] = "Laos", ["LB"] = "Libanon", ["LC"] = "St. Lucia", ["LI"] = "Liechtenstein", ["LK"] = "Sri Lanka",
        ["LR"] = "Liberia", ["LS"] = "Lesotho", ["LT"] = "Litauen", ["LU"] = "Luxemburg", ["LV"] = "Lettland", ["LY"] = "Libyen",
        ["MA"] = "Marokko", ["MC"] = "Monaco", ["MD"] = "Moldau", ["ME"] = "Montenegro", ["MF"] = "St. Martin",
        ["MG"] = "Madagaskar", ["MH"] = "Marshallinseln", ["MK"] = "Nordmazedonien", ["ML"] = "Mali", ["MM"] = "Myanmar",
        ["MN"] = "Mongolei", ["MO"] = "Macau", ["MP"] = "Nördliche Marianen", ["MQ"] = "Martinique", ["MR"] = "Mauretanien",
        ["MS"] = "Montserrat", ["MT"] = "Malta", ["MU"] = "Mauritius", ["MV"] = "Malediven", ["MW"] = "Malawi",
        ["MX"] = "Mexiko", ["MY"] = "Malaysia", ["MZ"] = "Mosambik", ["NA"] = "Namibia", ["NC"] = "Neukaledonien",
        ["NE"] = "Niger", ["NF"] = "Norfolkinsel", ["NG"] = "Nigeria", ["NI"] = "Nicaragua", ["NL"] = "Niederlande",
        ["NO"] = "Norwegen", ["NP"] = "Nepal", ["NR"] = "Nauru", ["NU"] = "Niue", ["NZ"] = "Neuseeland", ["OM"] = "Oman",
        ["PA"] = "Panama", ["PE"] = "Peru", ["PF"] = "Französisch-Polynesien", ["PG"] = "Papua-Neuguinea", ["PH"] = "Philippinen",
        ["PK"] = "Pakistan", ["PL"] = "Polen", ["PM"] = "St. Pierre und Miquelon", ["PN"] = "Pitcairninseln",
        ["PR"] = "Puerto Rico", ["PS"] = "Palästinensische Autonomiegebiete", ["PT"] = "Portugal", ["PW"] = "Palau",
        ["PY"] = "Paraguay", ["QA"] = "Katar", ["RE"] = "Réunion", ["RO"] = "Rumänien", ["RS"] = "Serbien", ["RU"] = "Russland",
        ["RW"] = "Ruanda", ["SA"] = "Saudi-Arabien", ["SB"] = "Salomonen", ["SC"] = "Seychellen", ["SD"] = "Sudan",
        ["SE"] = "Schweden", ["SG"] = "Singapur", ["SH"] = "St. Helena", ["SI"] = "Slowenien", ["SJ"] = "Spitzbergen und Jan Mayen",
        ["SK"] = "Slowakei", ["SL"] = "Sierra Leone", ["SM"] = "San Marino", ["SN"] = "Senegal", ["SO"] = "Somalia",
        ["SR"] = "Suriname", ["SS"] = "Südsudan", ["ST"] = "São Tomé und Príncipe", ["SV"] = "El Salvador",
        ["SX"] = "Sint Maarten", ["SY"] = "Syrien", ["SZ"] = "Eswatini", ["TC"] = "Turks- und Caicosinseln", ["TD"] = "Tschad",
        ["TF"] = "Französische Süd- und Antarktisgebiete", ["TG"] = "Togo", ["TH"] = "Thailand", ["TJ"] = "Tadschikistan",
        ["TK"] = "Tokelau", ["TL"] = "Timor-Leste", ["TM"] = "Turkmenistan", ["TN"] = "Tunesien", ["TO"] = "Tonga",
        ["TR"] = "Türkei", ["TT"] = "Trinidad und Tobago", ["TV"] = "Tuvalu", ["TW"] = "Taiwan", ["TZ"] = "Tansania",
        ["UA"] = "Ukraine", ["UG"] = "Uganda", ["UM"] = "Amerikanische Überseeinseln", ["US"] = "Vereinigte Staaten",
        ["UY"] = "Uruguay", ["UZ"] = "Usbekistan", ["VA"] = "Vatikanstadt", ["VC"] = "St. Vincent und die Grenadinen",
        ["VE"] = "Venezuela", ["VG"] = "Britische Jungferninseln", ["VI"] = "Amerikanische Jungferninseln", ["VN"] = "Vietnam",
        ["VU"] = "Vanuatu", ["WF"] = "Wallis und Futuna", ["WS"] = "Samoa", ["YE"] = "Jemen",
        ["YT"] = "Mayotte", ["ZA"] = "Südafrika", ["ZM"] = "Sambia", ["ZW"] = "Simbabwe",
    };
}
