using System.Runtime.CompilerServices;

namespace LanraVia.Core;

/// <summary>
/// Blocks any write before it is recorded in the ledger. <see cref="CoreException.Describe"/>
/// turns a code into a message. The codes are the contract between Core
/// and each UI: the front-end tests match on <see cref="CoreException.Code"/>,
/// never on the text.
/// </summary>
public enum ErrorCode {
    /// <summary>Amount zero or negative: it doesn't enter the ledger.</summary>
    AmountNotPositive,
    /// <summary>Category missing from the palette.</summary>
    UnknownCategory,
    /// <summary>Category of the wrong kind for the record.</summary>
    CategoryKindMismatch,
    /// <summary>A transaction with the same id is already in the ledger.</summary>
    DuplicateId,
    /// <summary>Nothing with that id in the ledger.</summary>
    NotFound,
    /// <summary>The budget goes on expense categories only.</summary>
    BudgetOnlyForExpenses,
    /// <summary>
    /// The next cases have no per-member summary; their meaning is the message given for them in
    /// Describe.
    /// </summary>
    CategoryEmptyName,
    CategoryNameTooLong,
    CategoryDuplicateName,
    CategoryNotCustom,
    AccountEmptyName,
    DuplicateAccount,
    MainAccount,
    /// <summary>
    /// This code is for lookups that miss; DuplicateAccount covers name clashes when an account is
    /// added.
    /// </summary>
    UnknownAccount,
    /// <summary>A recognition rule with empty text.</summary>
    EmptyPattern,
    /// <summary>Recurrence ending before its start.</summary>
    InvalidRecurrence,
    TransferToSameAccount,
    TransferWithoutDestination,
    /// <summary>It duplicates the current period.</summary>
    AlreadyUnemployed,
    EndBeforeStart,
    /// <summary>
    /// This code is distinct from AlreadyUnemployed, which covers only a second open period.
    /// </summary>
    Overlapping,
    GoalEmptyName,
    GoalTargetNotPositive,
    /// <summary>
    /// This code rejects only zero, because negative contributions are valid withdrawals.
    /// </summary>
    ZeroContribution,
    /// <summary>The withdrawal exceeds the saved amount.</summary>
    WithdrawalTooLarge,
    /// <summary>
    /// This is distinct from NotFound, which Describe words as a missing transaction.
    /// </summary>
    GoalNotFound,
    SearchEmptyName,
    SharedEmptyName,
    SharedDuplicateName,
    SharesOnlyOnExpenses,
    SharesTooLarge,
    UnknownPerson,
    /// <summary>
    /// This case shares its message text with AmountNotPositive but keeps a separate code so tests
    /// can tell the two apart.
    /// </summary>
    SharedAmountNotPositive,
    WealthEmptyName,
    InvalidLoan,
    /// <summary>
    /// InvalidLoan is raised for loan terms; a zero rate is accepted there, as its message states.
    /// </summary>
    NegativeValue,
    /// <summary>A data file from a newer version than this one.</summary>
    NewerFormat,
    AttachmentNotAFile,
    /// <summary>
    /// The 25 MB limit appears in the message text of Describe; this enum does not enforce it.
    /// </summary>
    AttachmentTooLarge,
    /// <summary>The key doesn't have the shape of a LanraVia key.</summary>
    LicenseMalformed,
    /// <summary>Signature doesn't check out.</summary>
    LicenseInvalidSignature,
    /// <summary>
    /// Describe expects the expiry DateTime as detail; without it, the date in the message is
    /// blank.
    /// </summary>
    LicenseExpired,
    /// <summary>A plain edition has nothing to unlock.</summary>
    LicenseFreeEdition,
    /// <summary>The code doesn't have the shape of an activation code.</summary>
    ActivationMalformed,
    /// <summary>
    /// This is the activation counterpart of LicenseInvalidSignature and is reported with its own
    /// message.
    /// </summary>
    ActivationInvalidSignature,
    /// <summary>Activation code issued for a different key.</summary>
    ActivationOtherLicense,
    /// <summary>Activation code issued for a different computer.</summary>
    ActivationOtherDevice,
    /// <summary>
    /// First and last name get separate codes so the UI can point to the field that is missing.
    /// </summary>
    ProfileMissingFirstName,
    ProfileMissingLastName,
    /// <summary>Name or surname beyond the length limit.</summary>
    ProfileNameTooLong,
    /// <summary>A management with the same name already exists.</summary>
    ProfileDuplicate,
    /// <summary>Profile limit reached under the license plan.</summary>
    ProfileLimitReached,
    /// <summary>The profile to switch to is no longer in the list.</summary>
    ProfileNotFound,
    /// <summary>The add-on doesn't have the shape of an add-on key.</summary>
    AddonMalformed,
    /// <summary>
    /// This is reported separately from AddonMalformed so that a well-formed but tampered add-on
    /// gets a different message.
    /// </summary>
    AddonInvalidSignature,
    /// <summary>Add-on issued for a different key.</summary>
    AddonOtherLicense,
    /// <summary>Add-on for a non-Advanced key.</summary>
    AddonNeedsAdvanced,
    /// <summary>The seats for this license are all taken.</summary>
    ServiceSeatsExhausted,
    /// <summary>The distribution service refused the request for a reason
    /// not recognized.</summary>
    ServiceRejected,
    /// <summary>The service can't be reached: network, timeout, or bad
    /// response.</summary>
    ServiceUnreachable,
    /// <summary>Service response with the wrong format.</summary>
    ServiceUnexpected,
}

/// <summary>
/// Every Core validation failure is raised as this type; UIs branch on Code, and Detail carries
/// only the value the message needs.
/// </summary>
public sealed class CoreException : Exception {
    public CoreException(ErrorCode code, string message, object? detail = null)
        : base(message) {
        Code = code;
        Detail = detail;
    }

    public ErrorCode Code { get; }
    public object? Detail { get; }

    /// <summary>
    /// This is the usual way to throw, so the stored message always matches what Describe gives for
    /// the same code and detail.
    /// </summary>
    public static CoreException Of(ErrorCode code, object? detail = null) =>
        new(code, Describe(code, detail), detail);

    /// <summary>
    /// Detail is checked with pattern matches, so a missing or wrongly typed detail never throws
    /// and instead shows an empty string or 0 in the message. New enum members without a case fall
    /// back to the member name.
    /// </summary>
    public static string Describe(ErrorCode code, object? detail = null) => code switch {
        ErrorCode.AmountNotPositive => L.T("L'importo deve essere maggiore di zero."),
        ErrorCode.UnknownCategory => L.F("La categoria «%@» non esiste.", detail as string ?? ""),
        ErrorCode.CategoryKindMismatch => L.T("La categoria non corrisponde al tipo di movimento."),
        ErrorCode.DuplicateId => L.T("Questo movimento esiste già."),
        ErrorCode.NotFound => L.T("Il movimento non esiste più."),
        ErrorCode.BudgetOnlyForExpenses => L.T("Il budget si imposta solo sulle categorie di uscita."),
        ErrorCode.CategoryEmptyName => L.T("Scrivi un nome per la categoria."),
        ErrorCode.CategoryNameTooLong => L.T("Il nome della categoria è troppo lungo (massimo 40 caratteri)."),
        ErrorCode.CategoryDuplicateName => L.T("Esiste già una categoria con questo nome."),
        ErrorCode.CategoryNotCustom => L.T("Le categorie predefinite non si possono modificare."),
        ErrorCode.AccountEmptyName => L.T("Scrivi un nome per il conto."),
        ErrorCode.DuplicateAccount => L.T("Esiste già un conto con questo nome."),
        ErrorCode.MainAccount => L.T("Il conto principale non si può eliminare."),
        ErrorCode.UnknownAccount => L.T("Il conto non esiste."),
        ErrorCode.EmptyPattern => L.T("Scrivi il testo da cercare nella descrizione."),
        ErrorCode.InvalidRecurrence => L.T("La fine della ricorrenza deve venire dopo l'inizio."),
        ErrorCode.TransferToSameAccount => L.T("Un giroconto va tra due conti diversi."),
        ErrorCode.TransferWithoutDestination => L.T("Scegli il conto di destinazione del giroconto."),
        ErrorCode.AlreadyUnemployed => L.T("C'è già un periodo di disoccupazione in corso."),
        ErrorCode.EndBeforeStart => L.T("La fine del periodo deve venire dopo l'inizio."),
        ErrorCode.Overlapping => L.T("Il periodo si sovrappone a un altro periodo di disoccupazione."),
        ErrorCode.GoalEmptyName => L.T("Scrivi un nome per l'obiettivo."),
        ErrorCode.GoalTargetNotPositive => L.T("La cifra da raggiungere deve essere maggiore di zero."),
        ErrorCode.ZeroContribution => L.T("Il versamento non può essere zero."),
        ErrorCode.WithdrawalTooLarge => L.T("Non puoi ritirare più di quanto hai messo da parte."),
        ErrorCode.GoalNotFound => L.T("L'obiettivo non esiste più."),
        ErrorCode.SearchEmptyName => L.T("Scrivi un nome per la ricerca."),
        ErrorCode.SharedEmptyName => L.T("Scrivi un nome."),
        ErrorCode.SharedDuplicateName => L.T("C'è già una persona con questo nome."),
        ErrorCode.SharesOnlyOnExpenses => L.T("Si possono dividere solo le uscite."),
        ErrorCode.SharesTooLarge => L.T("Le quote degli altri non possono superare la spesa."),
        ErrorCode.UnknownPerson => L.T("La persona non esiste più."),
        ErrorCode.SharedAmountNotPositive => L.T("L'importo deve essere maggiore di zero."),
        ErrorCode.WealthEmptyName => L.T("Scrivi un nome."),
        ErrorCode.InvalidLoan => L.T("Controlla capitale, tasso e numero di rate: devono essere maggiori di zero (il tasso può essere zero)."),
        ErrorCode.NegativeValue => L.T("Il valore non può essere negativo."),
        ErrorCode.NewerFormat => L.F("Il file dei movimenti viene da una versione più recente di LanraVia (formato %lld).", detail is int version ? version : 0),
        ErrorCode.AttachmentNotAFile => L.F("«%@» non è un file: le cartelle e i pacchetti non si possono allegare.", detail as string ?? ""),
        ErrorCode.AttachmentTooLarge => L.F("«%@» supera i %lld MB.", detail as string ?? "", 25L),
        ErrorCode.LicenseMalformed => L.T("Questa non sembra una chiave di licenza di LanraVia. Controlla di averla copiata per intero."),
        ErrorCode.LicenseInvalidSignature => L.T("La chiave di licenza non è valida."),
        ErrorCode.LicenseExpired => L.F("La licenza è scaduta il %@.", detail is DateTime expiry ? LicenseInfo.FormatDay(expiry) : ""),
        ErrorCode.LicenseFreeEdition => L.T("Questa licenza non sblocca nessun piano a pagamento."),
        ErrorCode.ActivationMalformed => L.T("Questo non sembra un codice di attivazione di LanraVia. Controlla di averlo copiato per intero."),
        ErrorCode.ActivationInvalidSignature => L.T("Il codice di attivazione non è valido."),
        ErrorCode.ActivationOtherLicense => L.T("Il codice di attivazione appartiene a un'altra licenza."),
        ErrorCode.ActivationOtherDevice => L.T("Il codice di attivazione è per un altro computer."),
        ErrorCode.ProfileMissingFirstName => L.T("Scrivi il nome della persona."),
        ErrorCode.ProfileMissingLastName => L.T("Scrivi il cognome."),
        ErrorCode.ProfileNameTooLong => L.T("Nome e cognome possono avere al massimo 60 caratteri ciascuno."),
        ErrorCode.ProfileDuplicate => L.T("Esiste già una gestione con questo nome."),
        ErrorCode.ProfileLimitReached => L.F("Hai raggiunto le gestioni consentite (%lld). Per gestire un'altra persona o un altro nucleo familiare serve una licenza aggiuntiva per gestioni.", detail is int slots ? slots : 0),
        ErrorCode.ProfileNotFound => L.T("Questa gestione non esiste più."),
        ErrorCode.AddonMalformed => L.T("Questa non sembra una licenza aggiuntiva per gestioni. Controlla di averla copiata per intero."),
        ErrorCode.AddonInvalidSignature => L.T("La licenza aggiuntiva non è valida."),
        ErrorCode.AddonOtherLicense => L.T("Questa licenza aggiuntiva appartiene a un'altra licenza Avanzato."),
        ErrorCode.AddonNeedsAdvanced => L.T("Le licenze aggiuntive per gestioni si usano con il piano Avanzato."),
        ErrorCode.ServiceSeatsExhausted when detail is ITuple { Length: 2 } pair && pair[0] is int used && pair[1] is int total
            => L.F("La licenza è già attiva su %lld computer su %lld. Disattivala su uno di questi oppure chiedi più postazioni.", used, total),
        ErrorCode.ServiceSeatsExhausted => L.T("Il servizio delle licenze ha rifiutato la richiesta."),
        ErrorCode.ServiceRejected => (detail as string) switch {
            "signature" => Describe(ErrorCode.LicenseInvalidSignature),
            "malformed" => Describe(ErrorCode.LicenseMalformed),
            "free" => Describe(ErrorCode.LicenseFreeEdition),
            "expired" => L.T("La licenza è scaduta."),
            "rate" => L.T("Troppi tentativi in poco tempo: riprova tra un minuto."),
            _ => L.T("Il servizio delle licenze ha rifiutato la richiesta."),
        },
        ErrorCode.ServiceUnreachable => L.T("Non riesco a contattare il servizio delle licenze. Controlla la connessione e riprova, oppure usa l'attivazione manuale."),
        ErrorCode.ServiceUnexpected => L.T("Risposta inattesa dal servizio delle licenze."),
        _ => code.ToString(),
    };
}
