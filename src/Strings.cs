using System.Globalization;

namespace Astrid.Tray;

/// <summary>The notification area is Astrid's whole face on a company laptop, so it is put in the same language as
/// Astrid itself: whatever Astrid picked for this PC's user, from the Windows language when there is no account yet.</summary>
internal static class Strings
{
    /// <summary>The language the tray is labelled in right now: <c>da</c> or <c>en</c>.</summary>
    public static string Language { get; private set; } =
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "da" ? "da" : "en";

    /// <summary>Raised when the tray's language changes.</summary>
    public static event Action? Changed;

    public static void Adopt(string? language)
    {
        var next = language is "da" or "en" ? language : null;
        if (next is null || next == Language) return;
        Language = next;
        Changed?.Invoke();
    }

    /// <summary>The bubble text in English, translated when the language is Danish. Always call with every value:
    /// <c>T("Sent to your accountant: {0}", name)</c>, never the same message formatted before, which would keep the
    /// language it was written in.</summary>
    public static string T(string english, params object?[] args)
    {
        var result = Language == "da" && Danish.TryGetValue(english, out var danish) ? danish : english;
        return args.Length == 0 ? result : string.Format(CultureInfo.CurrentCulture, result, args);
    }

    /// <summary>English → Danish for the Windows side only (notification area, context menu, toasts), which the server
    /// never translates. A message missing here stays in English rather than showing a key. Format placeholders must
    /// match the English string exactly.</summary>
    private static readonly Dictionary<string, string> Danish = new()
    {
        ["Start with Windows"] = "Start med Windows",
        ["Watch Downloads for documents"] = "Overvåg Downloads for dokumenter",
        ["Documents"] = "Dokumenter",
        ["Open drop folder"] = "Åbn drop-mappe",
        ["Choose drop folder…"] = "Vælg drop-mappe…",
        ["Import a folder…"] = "Importér en mappe…",
        ["Open chat"] = "Åbn chat",
        ["Open in browser"] = "Åbn i browser",
        ["Settings…"] = "Indstillinger…",
        ["Quit Astrid"] = "Afslut Astrid",
        ["A document"] = "Et dokument",
        ["Sent to your accountant: {0}"] = "Sendt til din revisor: {0}",
        ["Filed in {0}"] = "Arkiveret i {0}",
        ["Filed, but Astrid wasn't sure where"] = "Arkiveret, men Astrid var ikke sikker på hvor",
        ["Not filed: {0}"] = "Ikke arkiveret: {0}",
        ["Open"] = "Åbn",
        ["Astrid couldn't take {0}"] = "Astrid kunne ikke tage imod {0}",
        ["Importing {0} files from {1}"] = "Importerer {0} filer fra {1}",
        ["{0} other files (Word, Excel…) are left out. Astrid says in the chat when it's done."] = "{0} andre filer (Word, Excel…) er udeladt. Astrid siger til i chatten, når den er færdig.",
        ["Astrid says in the chat when it's done."] = "Astrid siger til i chatten, når den er færdig.",
        ["Files you put in this folder go to Astrid, which files them in SharePoint."]
            = "Filer, du lægger i denne mappe, går til Astrid, som arkiverer dem i SharePoint.",
        ["Astrid goes through this folder and its subfolders once and files the PDFs, photos, Word and Excel files in SharePoint. The files stay where they are."]
            = "Astrid gennemgår denne mappe og dens undermapper én gang og arkiverer PDF’er, fotos, Word- og Excel-filer i SharePoint. Filerne bliver, hvor de er.",
        ["can't reach the server"] = "kan ikke nå serveren",
        ["New message"] = "Ny besked",
        ["The server answered {0}."] = "Serveren svarede {0}.",
        ["Astrid can't read that file."] = "Astrid kan ikke læse den fil.",
        ["Water {0} / {1} ml"] = "Vand {0} / {1} ml",
        ["Water {0} ml"] = "Vand {0} ml",
        ["The server didn't accept that token."] = "Serveren accepterede ikke den adgangskode.",
        ["Couldn't reach the server at that address."] = "Kunne ikke nå serveren på den adresse.",
        ["Astrid – sign in"] = "Astrid – log ind",
        ["Connect"] = "Forbind",
        ["Server address (astrid.example, or this laptop while testing)"] = "Serveradresse (astrid.example, eller denne bærbare under test)",
        ["Email (Astrid mails you a code to sign in with)"] = "Mail (Astrid sender dig en kode at logge ind med)",
        ["Access token (only if no code can be sent)"] = "Adgangskode (kun hvis der ikke kan sendes en kode)",
        ["Send me a code"] = "Send mig en kode",
        ["Sign in"] = "Log ind",
        ["Send a new code"] = "Send en ny kode",
        ["Use another address"] = "Brug en anden adresse",
        ["Use an access token instead"] = "Brug en adgangskode i stedet",
        ["Sign in with email instead"] = "Log ind med mail i stedet",
        ["Sending…"] = "Sender…",
        ["Type your email address."] = "Skriv din mailadresse.",
        ["We sent a 6-digit code to {0}. It works for a few minutes."] = "Vi har sendt en kode på 6 cifre til {0}. Den virker i et par minutter.",
        ["A new code is on its way."] = "En ny kode er på vej.",
        ["Type the 6 digits from the mail."] = "Skriv de 6 cifre fra mailen.",
        ["Checking…"] = "Tjekker…",
        ["That isn't a web address."] = "Det er ikke en webadresse.",

        ["Astrid is locked"] = "Astrid er låst",
        ["Unlock it with Windows Hello to get your nudges here. Until then they go to your phone."]
            = "Lås op med Windows Hello for at få dine nudges her. Indtil da kommer de på din telefon.",
        ["Unlock"] = "Lås op",
        ["Astrid is signed out on this laptop"] = "Astrid er logget ud på denne bærbare",
        ["Sign in again with your email to get your nudges here."] = "Log ind igen med din mail for at få dine nudges her.",
        ["locked: click to unlock"] = "låst: klik for at låse op",
        ["signed out: click to sign in"] = "logget ud: klik for at logge ind",
    };
}
