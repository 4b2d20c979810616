/*
 * Holds the translation tables and lookups for two text schemes. L takes a "lic.*" identifier,
 * looks it up in the current language's table, falls back to English, then to the identifier
 * itself, and formats the arguments. T takes Polish source text and returns it unchanged for
 * Polish; for any other language it returns the English text, or the input if none exists. Reload
 * sets the language from the settings file. Both tables are built once in the static constructor,
 * so they are in place before any lookup runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PstSearch.Core
{
    public static partial class Loc
    {
        /// <summary>
        /// Both schemes share the En dictionary, so every key must be unique across them. A
        /// duplicate key makes the collection initializer throw during type initialization, and
        /// every later use of Loc then fails.
        /// </summary>
        static Loc()
        {
            // lic.*: id -> tekst; pozostale: tekst polski -> angielski.
            En = new Dictionary<string, string>
            {
                { "lic.state.trial_left", "Trial: {0} days left" },
                { "lic.state.active", "License active" },
                { "lic.state.seats", "seats: {0} of {1}" },
                { "lic.state.trial_expired", "The trial has expired. Activate a license to keep searching." },
                { "lic.state.blocked", "Access is blocked." },
                { "lic.state.not_activated", "Not activated. Enter your license key." },
                { "lic.state.offline", "Cannot reach the license server. Check your Internet connection." },
                { "lic.err.clock", "The system clock was set back. Correct the date and time." },
                { "lic.err.license_blocked", "This license has been blocked." },
                { "lic.err.seat_blocked", "This computer has been blocked for the license." },
                { "lic.err.license_expired", "The license has expired." },
                { "lic.err.no_network_trial", "No connection to the license server - the trial cannot be started. Check your Internet connection." },
                { "lic.err.invalid_key", "Invalid license key. The key looks like PSTS-XXXXX-XXXXX-XXXXX-XXXXX." },
                { "lic.err.seat_limit", "All seats of this license are in use ({0} of {1})." },
                { "lic.err.seat_limit_plain", "All seats of this license are in use." },
                { "lic.err.denied_environment", "This environment is not allowed by the license." },
                { "lic.err.no_network", "No connection to the license server." },
                { "lic.err.server", "License server error. Try again later." },
                { "lic.err.product_inactive", "This product is not available." },
                { "lic.err.rate_limited", "Too many attempts. Try again in a few minutes." },
                { "lic.menu.group", "License" },
                { "lic.menu.activate", "Activate" },
                { "lic.menu.licensed", "Licensed" },
                { "lic.menu.account", "Account" },
                { "lic.ui.title", "PST Search - License" },
                { "lic.ui.checking", "Checking the license..." },
                { "lic.ui.key", "License key:" },
                { "lic.ui.activate", "Activate" },
                { "lic.ui.release", "Release" },
                { "lic.ui.retry", "Retry access check" },
                { "lic.ui.cancel", "Cancel" },
                { "lic.ui.working", "Contacting the license server..." },
                { "lic.ui.cancelled", "Cancelled." },
                { "lic.ui.released", "The license was released from this computer." },
                { "lic.ui.buy", "Buy a license" },
                { "lic.ui.account", "Your account" },

                // okno ustawien indeksera
                { "Plik PST / folder", "PST file / folder" },
                { "Maile", "Mails" },
                { "Ostatnie indeksowanie", "Last indexed" },
                { "Stan", "State" },
                { "Dodaj plik...", "Add file..." },
                { "Dodaj folder...", "Add folder..." },
                { "Usuń źródło", "Remove source" },
                { "Indeksuj ten plik", "Index this file" },
                { "Indeksuj", "Index" },
                { "Reindeksuj zaznaczone", "Reindex selected" },
                { "Zatrzymaj", "Stop" },
                { "folder", "folder" },
                { "domyślny", "default" },
                { "wyłączony", "off" },
                { "brak pliku", "file missing" },
                { "Pliki PST", "PST files" },
                { "Folder z plikami PST", "Folder with PST files" },
                { "Indeksowanie...", "Indexing..." },
                { "Przerwano.", "Stopped." },
                { "Zakończono.", "Finished." },
                { "Przejrzano: {0}, nowych: {1}, pominięto: {2}, błędów: {3}, usunięto: {4}", "Scanned: {0}, added: {1}, skipped: {2}, errors: {3}, removed: {4}" },
                { "Sprawdź aktualizacje", "Check for updates" },
                { "Pobierz i zainstaluj", "Download and install" },
                { "Sprawdzanie aktualizacji...", "Checking for updates..." },
                { "Masz najnowszą wersję.", "You have the latest version." },
                { "Nie udało się sprawdzić aktualizacji.", "Could not check for updates." },
                { "Dostępna nowa wersja: {0}", "New version available: {0}" },
                { "Pobieranie {0}...", "Downloading {0}..." },
                { "Nie udało się pobrać aktualizacji.", "Could not download the update." },
                { "Nie udało się uruchomić instalatora.", "Could not start the installer." },
                // okno wyszukiwania (SearchForm)
                { "Wyszukiwanie", "Search" },
                { "Szukaj", "Search" },
                { "Nadawca", "Sender" },
                { "Odbiorca", "Recipient" },
                { "Temat", "Subject" },
                { "Treść", "Body" },
                { "Załączniki", "Attachments" },
                { "Najnowsze", "Newest first" },
                { "Najstarsze", "Oldest first" },
                { "Składnia Outlooka", "Outlook syntax" },
                { "Otwórz", "Open" },
                { "Odpowiedz", "Reply" },
                { "Odpowiedz wszystkim", "Reply all" },
                { "Przekaż dalej", "Forward" },
                { "Pokaż w folderze", "Show in folder" },
                { "Nagłówki", "Headers" },
                { "Przeczytana/nieprzeczytana", "Read/unread" },
                { "Flaga", "Flag" },
                { "Kategorie", "Categories" },
                { "Dołącz plik PST", "Attach PST file" },
                { "Odśwież indeks", "Refresh index" },
                { "Data", "Date" },
                { "Od", "From" },
                { "Do", "To" },
                { "DW", "Cc" },
                { "Folder", "Folder" },
                { "Plik PST", "PST file" },
                { "Zamknij", "Close" },
                { "W indeksie: {0} wiadomości.", "Messages in the index: {0}." },
                { "Błąd indeksu: ", "Index error: " },
                { "Brak indeksu - uruchom indeksowanie (Odśwież indeks albo Ustawienia). Plik: ", "There is no index yet - run indexing (Refresh index or Settings). File: " },
                { "Błąd wyszukiwania: ", "Search error: " },
                { "Znaleziono: {0} (w indeksie: {1} wiadomości).", "Found: {0} (messages in the index: {1})." },
                { "(Plik PST jest niedostępny - podgląd z indeksu.)", "(The PST file is not available - preview from the index.)" },
                { "Ta wiadomość nie ma nagłówków internetowych.", "This message has no Internet headers." },
                { "Nagłówki internetowe", "Internet headers" },
                { "Brak kategorii w Outlooku.", "No categories are defined in Outlook." },
                { "Nie udało się zapisać zmiany w indeksie: ", "Could not save the change in the index: " },
                { "Plik PST dołączony do profilu Outlooka: ", "PST file attached to the Outlook profile: " },
                { "Plik PST nie istnieje: ", "The PST file does not exist: " },
                { "Indeksowanie: plik {0} z {1} {2} - przejrzano {3}, nowych {4}", "Indexing: file {0} of {1} {2} - scanned {3}, new {4}" },
                { "Indeksowanie zakończone.", "Indexing finished." },
                { "Indeksowanie przerwał błąd krytyczny (szczegóły w dzienniku).", "Indexing was stopped by a critical error (see the log)." },
                { "Indeksowanie przerwane (zatrzymane albo wstrzymane przez licencję).", "Indexing was interrupted (stopped, or paused by the license)." },
                { "Indeksowanie zakończone, ale część plików pominięto z powodu błędów.", "Indexing finished, but some files were skipped because of errors." },
                { "Nie znaleziono domyślnego pliku PST.", "The default PST file was not found." },
                { "Indekser zakończył się kodem {0}.", "The indexer ended with code {0}." },
                { "Folder jest pokazany w Outlooku, ale nie dało się zaznaczyć wiadomości w bieżącym widoku (np. widok konwersacji lub filtr). Poszukaj jej po temacie.", "The folder is shown in Outlook, but the message could not be selected in the current view (e.g. conversation view or a filter). Look for it by its subject." },
                { "Archiwum PST", "PST Archive" },
                { "Ustawienia", "Settings" },
                { "Outlook się zamyka.", "Outlook is closing." },
                { "Brak otwartego okna Outlooka.", "No Outlook window is open." },
                { "Nie znaleziono wiadomości.", "Message not found." },
                { "Nie znaleziono wiadomości (plik PST nie jest podpięty albo mail został przeniesiony).", "Message not found (the PST file is not attached or the mail was moved)." },
                { "Nie udało się otworzyć wiadomości (mogła zostać przeniesiona lub usunięta z pliku PST).", "Could not open the message (it may have been moved or deleted from the PST file)." },
                { "To nie jest zwykła wiadomość.", "This is not a regular message." },
                { "Nie udało się otworzyć okna wyszukiwania:\n", "Could not open the search window:\n" },
                { "Nie znaleziono pliku:\n", "File not found:\n" },
                { "Nie udało się uruchomić indeksera:\n", "Could not start the indexer:\n" },
                { "Otwiera okno ustawień: źródła indeksu (pliki PST i foldery), uruchamianie indeksowania, stan i język.", "Opens the settings window: index sources (PST files and folders), indexing, status and language." },
                { "Szybkie wyszukiwanie pełnotekstowe w wiadomościach i załącznikach (PDF, Word, Excel...) ze wszystkich zaindeksowanych plików PST.", "Fast full-text search in messages and attachments (PDF, Word, Excel...) of all indexed PST files." },
            };
            // Per-language tables keyed by lower-case language code, holding only "lic.*"
            // identifiers; "pl" is the only entry. For any other code, L falls back to En. Polish
            // UI text needs no entries here because T returns the Polish source unchanged.
            Others = new Dictionary<string, Dictionary<string, string>>
            {
                { "pl", new Dictionary<string, string>
                    {
                        { "lic.state.trial_left", "Wersja próbna: zostało {0} dni" },
                        { "lic.state.active", "Licencja aktywna" },
                        { "lic.state.seats", "stanowiska: {0} z {1}" },
                        { "lic.state.trial_expired", "Okres próbny minął. Aktywuj licencję, aby dalej wyszukiwać." },
                        { "lic.state.blocked", "Dostęp jest zablokowany." },
                        { "lic.state.not_activated", "Brak aktywacji. Wpisz klucz licencyjny." },
                        { "lic.state.offline", "Brak połączenia z serwerem licencji. Sprawdź połączenie z Internetem." },
                        { "lic.err.clock", "Zegar systemowy został cofnięty. Popraw datę i godzinę." },
                        { "lic.err.license_blocked", "Ta licencja została zablokowana." },
                        { "lic.err.seat_blocked", "Ten komputer został zablokowany w licencji." },
                        { "lic.err.license_expired", "Licencja wygasła." },
                        { "lic.err.no_network_trial", "Brak połączenia z serwerem licencji - nie można rozpocząć okresu próbnego. Sprawdź połączenie z Internetem." },
                        { "lic.err.invalid_key", "Nieprawidłowy klucz licencyjny. Klucz ma postać PSTS-XXXXX-XXXXX-XXXXX-XXXXX." },
                        { "lic.err.seat_limit", "Wszystkie stanowiska tej licencji są zajęte ({0} z {1})." },
                        { "lic.err.seat_limit_plain", "Wszystkie stanowiska tej licencji są zajęte." },
                        { "lic.err.denied_environment", "Licencja nie obejmuje tego środowiska." },
                        { "lic.err.no_network", "Brak połączenia z serwerem licencji." },
                        { "lic.err.server", "Błąd serwera licencji. Spróbuj ponownie później." },
                        { "lic.err.product_inactive", "Ten produkt jest niedostępny." },
                        { "lic.err.rate_limited", "Zbyt wiele prób. Spróbuj ponownie za kilka minut." },
                        { "lic.menu.group", "Licencja" },
                        { "lic.menu.activate", "Aktywuj" },
                        { "lic.menu.licensed", "Licencja" },
                        { "lic.menu.account", "Konto" },
                        { "lic.ui.title", "PST Search - Licencja" },
                        { "lic.ui.checking", "Sprawdzanie licencji..." },
                        { "lic.ui.key", "Klucz licencyjny:" },
                        { "lic.ui.activate", "Aktywuj" },
                        { "lic.ui.release", "Zwolnij" },
                        { "lic.ui.retry", "Ponów sprawdzenie dostępu" },
                        { "lic.ui.cancel", "Anuluj" },
                        { "lic.ui.working", "Łączenie z serwerem licencji..." },
                        { "lic.ui.cancelled", "Anulowano." },
                        { "lic.ui.released", "Licencja została zwolniona na tym komputerze." },
                        { "lic.ui.buy", "Kup licencję" },
                        { "lic.ui.account", "Twoje konto" },
                    }
                },
            };
        }

        /// <summary>Tekst licencji o identyfikatorze id w biezacym jezyku (angielski, gdy brak); args jak w string.Format.</summary>
        public static string L(string id, params object[] args)
        {
            // Example: with Lang "pl", L("lic.ui.cancel") gives "Anuluj". With Lang "de" there is
            // no table, so En gives "Cancel". An unknown id such as "lic.x" comes back as "lic.x".
            string s = null;
            Dictionary<string, string> t;
            // A null Lang skips the per-language table and goes straight to English.
            if (Others != null && Lang != null && Others.TryGetValue(Lang, out t)) t.TryGetValue(id, out s);
            if (s == null && En != null) En.TryGetValue(id, out s);
            if (s == null) return id;
            // Formatting uses the current culture. Example: L("lic.state.seats", 3, 5) in English
            // gives "seats: 3 of 5". With no arguments, the template is returned as is, even if it
            // contains braces.
            try { return args != null && args.Length > 0 ? string.Format(CultureInfo.CurrentCulture, s, args) : s; }
            catch (FormatException) { return s; }
        }

        /// <summary>Tekst interfejsu: zrodlo po polsku; inne jezyki - angielski; nieznany tekst wraca bez zmian.</summary>
        public static string T(string polish)
        {
            // Only exactly "pl" keeps the Polish text; any other value, including "", selects
            // English. Example: T("Zamknij") with Lang "de" gives "Close".
            if (polish == null || Lang == "pl") return polish;
            string s;
            // Text not in En, such as a dynamic message, is returned unchanged instead of failing.
            return En != null && En.TryGetValue(polish, out s) ? s : polish;
        }

        /// <summary>Linia dziennika do pokazania uzytkownikowi.</summary>
        public static string TLog(string line) { return T(line); }

        /// <summary>Jezyk z ustawien (pusty - bez zmian).</summary>
        public static void Reload()
        {
            try
            {
                // The settings file is read on every call. An empty lang leaves the current
                // language unchanged, and the value is lower-cased so "PL" matches the "pl" keys.
                string l = AppConfig.Load().Lang;
                if (!string.IsNullOrEmpty(l)) Lang = l.ToLowerInvariant();
            }
            catch { }
        }
    }
}
