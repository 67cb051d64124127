/*
 * Builds synthetic finance data in memory from a seeded SplitMix64 generator, so the same seed,
 * reference date and parameters give the same output. Large assembles a complete Ledger with
 * accounts, categories, recurring rules, loans, random transactions, goals, assets and shared
 * entries. Transactions produces a flat list of typical monthly entries for performance tests. In
 * each method, local functions share the generator and the result list through closures. Every id
 * and random value comes from that one stream, so reordering any step changes all values drawn
 * after it.
 */
namespace LanraVia.Core;

public static class SampleData
{
    // ---------- Generatore dell'insieme di dati di esempio (niente I/O) ----------
    public static Ledger Large(DateTime reference, int count = 30_000, int years = 10, ulong seed = 2026)
    {
        const int lowBalanceThreshold = 300;
        const int largeExpenseThreshold = 200;

        // One generator feeds every draw and every id below, so inserting or moving a call shifts
        // every later value even though the output stays deterministic.
        var rng = new SplitMix64(seed);
        var today = Cal.StartOfDay(reference);
        var start = Cal.StartOfMonth(reference).AddYears(-years);

        // Fills the 16 bytes of a Guid with two 64-bit draws, so ids are reproducible from the
        // seed rather than random.
        Guid NextId()
        {
            Span<byte> b = stackalloc byte[16];
            BitConverter.TryWriteBytes(b, rng.NextUInt64());
            BitConverter.TryWriteBytes(b[8..], rng.NextUInt64());
            return new Guid(b);
        }
        // Bounds are in cents, so Amount(5500, 9500) gives a euro value of roughly 55.00 to 95.00
        // with two decimals.
        decimal Amount(int low, int high) => rng.Next(low, high) / 100m;
        bool Chance(double probability) => rng.NextUnitDouble() < probability;
        T PickRandom<T>(IReadOnlyList<T> items) => items[rng.Next(0, items.Count - 1)];

        // -- Anagrafiche
        var mainAccount = Account.Main with { OpeningBalance = 2500, LowBalanceThreshold = lowBalanceThreshold };
        // Custom accounts and categories get a prefix plus a seeded id, while built-in categories
        // are referenced below by fixed string ids such as "spesa".
        Account CreateAccount(string name, string symbol, decimal opening) =>
            new("conto-" + J.GuidText(NextId()), name, symbol, opening, null);
        var card = CreateAccount("Carta di credito", "creditcard", 0);
        var savings = CreateAccount("Conto deposito", "banknote", 8000);
        var cash = CreateAccount("Contanti", "wallet.bifold", 150);
        var joint = CreateAccount("Conto cointestato", "house", 1200);

        TransactionCategory CreateCategory(string name, string symbol, TransactionKind kind) =>
            new("custom-" + J.GuidText(NextId()), name, symbol, kind);
        var petEx = CreateCategory("Animali", "pawprint", TransactionKind.Expense);
        var travelEx = CreateCategory("Viaggi", "airplane", TransactionKind.Expense);
        var techEx = CreateCategory("Tecnologia", "gamecontroller", TransactionKind.Expense);
        var barEx = CreateCategory("Bar e caffè", "cup.and.saucer", TransactionKind.Expense);
        var bookEx = CreateCategory("Libri", "book", TransactionKind.Expense);
        var giftEx = CreateCategory("Regali", "gift", TransactionKind.Expense);
        var kidsEx = CreateCategory("Bambini", "heart", TransactionKind.Expense);
        var sportEx = CreateCategory("Sport", "figure.run", TransactionKind.Expense);
        var carEx = CreateCategory("Manutenzione auto", "wrench.and.screwdriver", TransactionKind.Expense);
        var hairEx = CreateCategory("Parrucchiere", "scissors", TransactionKind.Expense);
        var eduEx = CreateCategory("Istruzione", "graduationcap", TransactionKind.Expense);
        var rentIn = CreateCategory("Affitti incassati", "house", TransactionKind.Income);
        var divInc = CreateCategory("Dividendi", "banknote", TransactionKind.Income);
        var sellInc = CreateCategory("Vendite usato", "tag", TransactionKind.Income);
        // Only the custom categories go into this list for the ledger; the fixed string ids used
        // elsewhere are not created here.
        var allCategories = new[] { petEx, travelEx, techEx, barEx, bookEx, giftEx, kidsEx, sportEx, carEx, hairEx, eduEx, rentIn, divInc, sellInc };

        // Shares and shared entries below index into this array, and the two-person split always
        // uses the first two entries.
        var people = new[] { new Person(NextId(), "Giulia"), new Person(NextId(), "Marco"), new Person(NextId(), "Luca") };

        // -- Ricorrenze e piano di rimborso
        var mortgage = new Loan
        {
            Id = NextId(), Name = "Mutuo casa", Principal = 180_000m, AnnualRate = 2.9m, Months = 300,
            FirstPayment = Cal.Midday(start.AddYears(2).AddDays(4)),
        };
        // The mortgage rule is built before the loan is linked to it, because the loan needs the
        // rule's id; the rule ends at the loan's last payment.
        var mortgageRule = CreateRule(TransactionKind.Expense, mortgage.Installment, "casa", mainAccount,
            "Rata Mutuo casa", Frequency.Monthly, mortgage.FirstPayment, mortgage.LastPayment());
        // Loan is a record, so the link is stored by replacing mortgage with a copy, and that copy
        // is what goes into the ledger.
        mortgage = mortgage with { RecurringRuleId = mortgageRule.Id };
        // The car loan gets no recurring rule, so it produces no generated installments here.
        var carLoan = new Loan
        {
            Id = NextId(), Name = "Prestito auto", Principal = 15_000m, AnnualRate = 5.5m, Months = 60,
            FirstPayment = Cal.Midday(reference.AddYears(-3)), CategoryId = "trasporti",
        };
        var recurring = new[]
        {
            CreateRule(TransactionKind.Income, 2150m, "stipendio", mainAccount,
                "Stipendio", Frequency.Monthly, start.AddDays(26)),
            CreateRule(TransactionKind.Expense, 780m, "casa", mainAccount,
                "Affitto", Frequency.Monthly, start, mortgage.FirstPayment.AddDays(-10)),
            mortgageRule,
            CreateRule(TransactionKind.Expense, 12.99m, "abbonamenti", card,
                "Netflix", Frequency.Monthly, start.AddDays(4)),
            CreateRule(TransactionKind.Expense, 10.99m, "abbonamenti", card,
                "Spotify", Frequency.Monthly, start.AddDays(11)),
            CreateRule(TransactionKind.Expense, 2.99m, "abbonamenti", card,
                "iCloud", Frequency.Monthly, start.AddMonths(30).AddDays(21)),
            CreateRule(TransactionKind.Expense, 29.90m, "bollette", mainAccount,
                "Internet fibra", Frequency.Monthly, start.AddDays(7)),
            CreateRule(TransactionKind.Expense, 14.99m, "bollette", card,
                "Telefono", Frequency.Monthly, start.AddDays(19)),
            CreateRule(TransactionKind.Expense, 42m, sportEx.Id, mainAccount,
                "Palestra", Frequency.Monthly, start.AddDays(2)),
            CreateRule(TransactionKind.Expense, 520m, "trasporti", mainAccount,
                "Assicurazione auto", Frequency.Yearly, start.AddDays(40)),
            CreateRule(TransactionKind.Expense, 15m, kidsEx.Id, cash,
                "Lezione di nuoto", Frequency.Weekly, start.AddYears(years / 2).AddDays(1)),
            CreateRule(TransactionKind.Expense, 200m, "giroconto", mainAccount,
                "Risparmio mensile", Frequency.Monthly, start.AddDays(27), transferTo: savings),
            CreateRule(TransactionKind.Expense, 300m, "giroconto", mainAccount,
                "Quota conto cointestato", Frequency.Monthly, start.AddDays(2), transferTo: joint),
            CreateRule(TransactionKind.Income, 450m, rentIn.Id, mainAccount,
                "Affitto box", Frequency.Monthly, start.AddYears(4).AddDays(4)),
            CreateRule(TransactionKind.Income, 480m, divInc.Id, savings,
                "Dividendi ETF", Frequency.Quarterly, start.AddMonths(5).AddDays(14)),
        };

        // -- Disoccupazione
        var unemployment = new UnemploymentPeriod
        {
            Id = NextId(), Start = Cal.Midday(start.AddYears(3).AddMonths(2)),
            End = Cal.Midday(start.AddYears(3).AddMonths(5).AddDays(-1)), Note = "Cambio di lavoro",
        };

        // -- Transazioni di base
        var transactions = new List<Transaction>();
        // Counts months inclusively: a start ten years before the current month gives 121
        // iterations, the last being the current month.
        var monthCount = Cal.MonthsBetween(start, Cal.StartOfMonth(reference)) + 1;
        for (var index = 0; index < monthCount; index++)
        {
            var monthStart = start.AddMonths(index);
            // January to March and November to December are treated as winter, raising the gas
            // range from about 25–60 € to about 90–180 €.
            var winter = monthStart.Month <= 3 || monthStart.Month >= 11;
            // AddIfPast drops dates after reference, so the current month only gets the bills
            // whose day has already passed.
            AddIfPast(Expense(Amount(5500, 9500), "bollette", mainAccount, monthStart.AddDays(9), "Luce"));
            AddIfPast(Expense(Amount(winter ? 9000 : 2500, winter ? 18000 : 6000), "bollette", mainAccount, monthStart.AddDays(17), "Gas"));
            // The draw is multiplied by 10, so cash withdrawals are whole tens of euros; two per
            // month fall in the first and second half.
            AddIfPast(Transfer(rng.Next(5, 25) * 10, mainAccount, cash, monthStart.AddDays(rng.Next(0, 13)), "Prelievo bancomat"));
            AddIfPast(Transfer(rng.Next(5, 25) * 10, mainAccount, cash, monthStart.AddDays(rng.Next(14, 27)), "Prelievo bancomat"));
            // The unemployment period covers three calendar months, and each month it overlaps
            // gets one fixed benefit income on day 10; this add skips the reference check.
            if (unemployment.Overlaps(Cal.MonthInterval(monthStart)))
                transactions.Add(new Transaction
                {
                    Id = NextId(), Kind = TransactionKind.Income, Amount = 1150m, Date = Cal.Midday(monthStart.AddDays(9)),
                    CategoryId = "disoccupazione", AccountId = mainAccount.Id, Note = "NASpI",
                });
        }

        // -- Spese variabili
        var templates = new (string category, int weight, int low, int high, string[] notes)[]
        {
            (category: "spesa", weight: 22, low: 800, high: 14000, notes: new[] { "Esselunga", "Coop", "Conad", "Lidl", "Carrefour", "Mercato rionale", "Panificio" }),
            ("ristoranti", 10, 1500, 9000, new[] { "Pizzeria Da Mario", "Sushi Zen", "Trattoria del Borgo", "Osteria", "Kebab" }),
            (barEx.Id, 9, 120, 1200, new[] { "Caffè", "Bar Centrale", "Colazione", "Aperitivo" }),
            ("trasporti", 12, 150, 8000, new[] { "Carburante Eni", "Q8", "Trenitalia", "Italo", "ATM Milano", "Parcheggio", "Telepass", "Taxi" }),
            ("svago", 6, 800, 6000, new[] { "Cinema", "Teatro", "Concerto", "Museo", "Steam", "Bowling" }),
            ("abbigliamento", 4, 1500, 15000, new[] { "Zara", "H&M", "Decathlon", "OVS", "Scarpe" }),
            ("salute", 4, 500, 20000, new[] { "Farmacia", "Dentista", "Visita medica", "Ottico", "Analisi" }),
            ("altre-uscite", 8, 300, 12000, new[] { "Amazon", "Poste Italiane", "IKEA", "Ferramenta", "Commissioni bancarie", "Tabaccheria", "" }),
            ("casa", 3, 1000, 25000, new[] { "Leroy Merlin", "Condominio", "Idraulico", "Pulizie" }),
            ("bollette", 2, 2000, 15000, new[] { "Acqua", "Rifiuti TARI" }),
            ("abbonamenti", 1, 499, 2999, new[] { "Disney+", "Quotidiano online", "App" }),
            (petEx.Id, 3, 500, 9000, new[] { "Arcaplanet", "Veterinario", "Crocchette" }),
            (techEx.Id, 2, 1000, 60000, new[] { "MediaWorld", "Apple Store", "Unieuro" }),
            (travelEx.Id, 3, 2000, 50000, new[] { "Booking.com", "Ryanair", "Airbnb", "Hotel", "Autostrade" }),
            (bookEx.Id, 2, 800, 4000, new[] { "Feltrinelli", "Libreria Mondadori", "Kindle" }),
            (giftEx.Id, 2, 1000, 10000, new[] { "Regalo compleanno", "Regalo di Natale", "Fiori" }),
            (kidsEx.Id, 3, 500, 20000, new[] { "Giocattoli", "Asilo", "Pannolini", "Baby sitter" }),
            (sportEx.Id, 2, 1000, 8000, new[] { "Piscina", "Calcetto", "Attrezzatura sportiva" }),
            (carEx.Id, 1, 3000, 60000, new[] { "Gommista", "Meccanico", "Revisione", "Autolavaggio" }),
            (hairEx.Id, 1, 1500, 6000, new[] { "Parrucchiere", "Barbiere" }),
            (eduEx.Id, 1, 2000, 40000, new[] { "Università", "Corso d'inglese", "Libri di scuola" }),
        };
        // The weights sum to 101, and a template's chance is its weight over that total, so
        // "spesa" is picked about 22% of the time.
        var totalWeight = templates.Sum(item => item.weight);
        var foreignCurrencies = new[] { ("USD", 1.08m), ("GBP", 0.85m), ("CHF", 0.95m) };
        var sharedCategories = new[] { "ristoranti", "svago", travelEx.Id };
        // Sums recurring occurrences up to reference, two per month, and the entries already
        // generated; whatever count exceeds this is filled with random entries.
        var baseCount = recurring.Sum(CountOccurrences) + monthCount * 2 + transactions.Count;
        // When base entries already reach count, no random entries are generated at all.
        var remaining = Math.Max(0, count - baseCount);
        var totalDays = Cal.DaysBetween(start, today) + 1;
        for (var index = 0; index < remaining; index++)
        {
            // Random entries land on a day from start through today and are fixed at midday like
            // every other date here.
            var when = Cal.Midday(start.AddDays(rng.Next(0, totalDays - 1)));
            if (Chance(0.025))
            {
                // Vendite usate e rimborsi (entrate)
                var sell = !Chance(0.6);
                var note = sell ? PickRandom(["Vendita Vinted", "Vendita Subito.it"]) : PickRandom(["Rimborso", "Bonifico ricevuto", "Cashback"]);
                var category = sell ? sellInc.Id : "altre-entrate";
                AddIfPast(new Transaction { Id = NextId(), Kind = TransactionKind.Income, Amount = Amount(1000, 25000), Date = when, CategoryId = category, AccountId = mainAccount.Id, Note = note });
                continue;
            }
            // Cumulative weight selection: subtracting weights in order until pick drops to zero
            // or below; with pick 25, "spesa" leaves 3 and "ristoranti" takes it to -7, so
            // "ristoranti" is chosen.
            var pick = rng.Next(1, totalWeight);
            var template = templates[0];
            foreach (var candidate in templates)
            {
                pick -= candidate.weight;
                template = candidate;
                if (pick <= 0) break;
            }
            var accountDraw = rng.Next(1, 100);
            // Draws 1–55 go to the card, 56–85 to the main account, 86–95 to cash and the rest to
            // the joint account.
            var account = accountDraw <= 55 ? card : accountDraw <= 85 ? mainAccount : accountDraw <= 95 ? cash : joint;
            var expense = Expense(Amount(template.low, template.high), template.category, account, when, PickRandom(template.notes));
            // Talvolta gli acquisti all'estero sono in valuta, convertiti in euro al tasso fisso di riferimento
            if ((template.category == travelEx.Id || template.category == techEx.Id || template.category == "altre-uscite") && Chance(0.12))
            {
                // Each tuple holds a currency code and the fixed rate passed to
                // ExchangeRates.Euros.
                var currency = PickRandom(foreignCurrencies);
                var original = expense.Amount;
                // The drawn amount is kept as OriginalAmount in the foreign currency, and Amount
                // becomes the euro value, floored at 0.01 so a tiny converted amount never rounds
                // to zero.
                expense = expense with
                {
                    Currency = currency.Item1, OriginalAmount = original,
                    Amount = Math.Max(0.01m, ExchangeRates.Euros(original, currency.Item2)),
                };
            }
            // Talvolta lo scontrino va condiviso con qualcuno
            if (sharedCategories.Contains(template.category) && Chance(0.06))
            {
                // Half the time one randomly chosen person shares the bill, otherwise the first
                // two people.
                var shares = Chance(0.5) ? [people[rng.Next(0, people.Length - 1)].Id] : new[] { people[0].Id, people[1].Id };
                // Shares are computed from the amount after any currency conversion, so they match
                // the euro total.
                expense = expense with { Shares = Ledger.EqualShares(expense.Amount, shares) };
            }
            // Talvolta lo scontrino ha la foto allegata
            if (Chance(0.01))
            {
                // The same id names the attachment and its stored file, so the file name follows
                // from the id.
                var attachmentId = NextId();
                expense = expense with
                {
                    Attachments = [new Attachment(attachmentId, "scontrino.jpg", $"{J.GuidText(attachmentId)}.jpg", rng.Next(40_000, 900_000), when)],
                };
            }
            // Only the finished copy is added, after the optional currency, shares and attachment
            // steps.
            AddIfPast(expense);
        }

        // -- Obiettivi di risparmio
        var goals = new[]
        {
            Goal("Vacanza in Giappone", "airplane", 6000m, reference.AddMonths(14), reference.AddYears(-2), 150m, 120),
            Goal("Fondo emergenze", "star", 10_000m, null, reference.AddYears(-6), 100m, 120),
            Goal("Auto nuova", "car", 18_000m, reference.AddYears(3), reference.AddYears(-1), 250m, 120),
            Goal("Anello anniversario", "gift", 900m, reference.AddMonths(-20), reference.AddYears(-3), 75m, 12),
        };

        // -- Voci patrimoniali
        var assets = new[]
        {
            new Asset(NextId(), "Casa", "house", Appreciation(230_000m, 3500m, years - 1, 12, mortgage.FirstPayment)),
            new Asset(NextId(), "Auto", "car", Appreciation(22_000m, -2000m, 6, 12, reference.AddYears(-6))),
            new Asset(NextId(), "ETF azionario", "chart.line.uptrend.xyaxis", Appreciation(5_000m, 180m, 60, 1, reference.AddYears(-5))),
        };

        // -- Regole di assegnazione automatica
        var mappingRules = new[] { ("esselunga", "spesa"), ("coop", "spesa"), ("lidl", "spesa"), ("eni", "trasporti"),
            ("trenitalia", "trasporti"), ("italo", "trasporti"), ("netflix", "abbonamenti"), ("spotify", "abbonamenti"),
            ("arcaplanet", petEx.Id), ("veterinario", petEx.Id), ("mediaworld", techEx.Id), ("booking", travelEx.Id),
            ("ryanair", travelEx.Id), ("feltrinelli", bookEx.Id), ("farmacia", "salute"), ("caffè", barEx.Id), ("vinted", sellInc.Id) }
            .Select(Rule).ToArray();
        // Saved searches are filter definitions only; nothing here evaluates them against the
        // transactions.
        var searches = new[]
        {
            new SavedSearch(NextId(), "Ristoranti quest'anno", new TransactionFilter { Period = FilterPeriod.ThisYear, CategoryIds = new HashSet<string> { "ristoranti" } }),
            new SavedSearch(NextId(), "Amazon", new TransactionFilter { Text = "amazon" }),
            new SavedSearch(NextId(), "Spese sopra " + largeExpenseThreshold + " €", new TransactionFilter { Kind = TransactionKind.Expense, MinAmount = largeExpenseThreshold }),
        };

        // -- Scambi tra persone
        var shared = new List<SharedEntry>();
        // Each person gets one entry every third month, so over 121 months that is up to 41
        // entries each, minus any dated after reference.
        foreach (var person in people)
        {
            for (var month = 0; month < monthCount; month += 3)
            {
                // PaymentMade has about a 50% chance, PaymentReceived about 25% and TheyPaidForMe about 25%.
                var kind = Chance(0.5) ? SharedEntryKind.PaymentMade : Chance(0.5) ? SharedEntryKind.PaymentReceived : SharedEntryKind.TheyPaidForMe;
                // Adding up to 27 days can move the date past reference in the current month,
                // which the next line filters out.
                var when = Cal.Midday(start.AddMonths(month).AddDays(rng.Next(0, 27)));
                if (when > reference) continue;
                shared.Add(new SharedEntry { Id = NextId(), PersonId = person.Id, Kind = kind, Amount = Amount(1000, 9000), Date = when });
            }
        }

        // -- Budget mensili
        var budgets = new Dictionary<string, decimal>
        {
            ["spesa"] = 600m, ["ristoranti"] = 250m, ["trasporti"] = 300m, ["svago"] = 150m,
            ["abbigliamento"] = 120m, ["bollette"] = 250m, [petEx.Id] = 80m, [travelEx.Id] = 200m,
            [techEx.Id] = 100m, [barEx.Id] = 60m,
        };

        // The ledger starts with no transactions; recurring rules are expanded next and then
        // merged with the list built above.
        var ledger = new Ledger([], allCategories, budgets, [mainAccount, card, savings, cash, joint], recurring,
            mappingRules, [unemployment], searches, goals, [mortgage, carLoan], assets, ["esselunga"],
            ["previsione-negativa-2020-01"], people, shared);
        // Expansion needs the ledger's rules and accounts, so it can only run once the ledger has
        // been constructed.
        ledger.GenerateRecurring(reference);
        // Generated entries are copied with fresh ids from the seeded stream before being merged
        // into the list.
        transactions.AddRange(ledger.Transactions.Select(item => item with { Id = NextId() }));
        // Runs after recurring entries are merged so card subscriptions count too: card expenses
        // are summed by month and paid from the main account on the 16th of the next month, so
        // 412.30 € spent in March becomes a 412.30 € transfer dated 16 April.
        foreach (var (month, total) in transactions.Where(item => item.AccountId == card.Id && !item.IsTransfer && item.Kind == TransactionKind.Expense)
                     .GroupBy(item => Cal.StartOfMonth(item.Date)).ToDictionary(group => group.Key, group => group.Sum(item => item.Amount)))
            AddIfPast(Transfer(total, mainAccount, card, month.AddMonths(1).AddDays(15), "Saldo carta di credito"));
        // Ordering by date and then by the id text with ordinal comparison makes entries on the
        // same date keep a stable, reproducible order.
        ledger.ReplaceTransactions(transactions.OrderBy(item => item.Date).ThenBy(item => J.GuidText(item.Id), StringComparer.Ordinal));
        return ledger;

        // Captures reference and the transactions list, so any entry dated after reference is
        // silently dropped.
        void AddIfPast(Transaction transaction)
        {
            if (transaction.Date <= reference) transactions.Add(transaction);
        }
        // Every expense is moved to midday of its date, matching the normalization used for all
        // other dates.
        Transaction Expense(decimal amount, string category, Account account, DateTime date, string note) => new()
        {
            Id = NextId(), Kind = TransactionKind.Expense, Amount = amount, Date = Cal.Midday(date),
            CategoryId = category, AccountId = account.Id, Note = note,
        };
        // Transfers are stored as expenses in the "giroconto" category with a destination account;
        // the amount leaves from and goes to to.
        Transaction Transfer(decimal amount, Account from, Account to, DateTime date, string note) => new()
        {
            Id = NextId(), Kind = TransactionKind.Expense, Amount = amount, Date = Cal.Midday(date),
            CategoryId = "giroconto", AccountId = from.Id, TransferToAccountId = to.Id, Note = note,
        };
        // An omitted end date leaves the rule open-ended, and transferTo turns the rule into a
        // recurring transfer.
        RecurringRule CreateRule(TransactionKind kind, decimal amount, string category, Account account, string note,
            Frequency frequency, DateTime first, DateTime? end = null, Account? transferTo = null) => new()
        {
            Id = NextId(), Kind = kind, Amount = amount, CategoryId = category, AccountId = account.Id, Note = note,
            Frequency = frequency, StartDate = Cal.Midday(first), EndDate = end is null ? null : Cal.Midday(end.Value),
            TransferToAccountId = transferTo?.Id,
        };
        // Counts occurrences from the rule's own start up to reference, used only to size the
        // random fill.
        int CountOccurrences(RecurringRule rule) => rule.Occurrences(null, reference).Count;
        // Contributions are monthly, the day after each monthly anniversary of created, and stop
        // at the first date after reference; the anniversary goal with 12 payments of 75 € reaches
        // exactly its 900 € target.
        SavingsGoal Goal(string name, string symbol, decimal target, DateTime? deadline, DateTime created, decimal monthly, int contributions)
        {
            var versamenti = new List<Contribution>();
            for (var month = 0; month < contributions; month++)
            {
                var when = Cal.Midday(created.AddMonths(month).AddDays(1));
                if (when > reference) break;
                // Only the first contribution carries a note; later ones get an empty string.
                versamenti.Add(new Contribution(NextId(), when, monthly, month == 0 ? "Primo versamento" : ""));
            }
            // A null deadline stays null, otherwise it is moved to midday like created.
            return new SavingsGoal { Id = NextId(), Name = name, Symbol = symbol, Target = target, Deadline = deadline is null ? null : Cal.Midday(deadline.Value), CreatedAt = Cal.Midday(created), Contributions = versamenti };
        }
        // Builds points valuations monthsApart months apart with value first + step × index, then
        // drops dates after reference; the car goes 22,000, 20,000 … 12,000 once a year.
        List<Valuation> Appreciation(decimal first, decimal step, int points, int monthsApart, DateTime from) =>
            Enumerable.Range(0, points).Select(index => new Valuation(Cal.Midday(from.AddMonths(index * monthsApart)), first + step * index)).Where(item => item.Date <= reference).ToList();
        // Each pair is a lowercase keyword and the category id it maps to.
        CategoryRule Rule((string, string) item) => new(NextId(), item.Item1, item.Item2);
    }

    // ---------- Generatore per i test di performance ----------
    public static List<Transaction> Transactions(DateTime reference, int months = 12, ulong seed = 2026)
    {
        var rng = new SplitMix64(seed);
        var result = new List<Transaction>();
        var currentMonth = Cal.StartOfMonth(reference);
        // Add reads monthStart through its closure, so it must be set before each month's calls.
        var monthStart = currentMonth;
        // Counts offset down to zero so the list comes out in chronological order from the oldest
        // month.
        for (var offset = months - 1; offset >= 0; offset--)
        {
            monthStart = currentMonth.AddMonths(-offset);
            // Equal bounds make the salary a fixed 1,850.00 € each month.
            Add(TransactionKind.Income, "stipendio", 27, 185000, 185000, "Stipendio");
            Add(TransactionKind.Expense, "casa", 1, 65000, 65000, "Affitto");
            Add(TransactionKind.Expense, "abbonamenti", 5, 1599, 1599, "Streaming");
            Add(TransactionKind.Expense, "abbonamenti", 12, 999, 999, "Musica");
            Add(TransactionKind.Expense, "bollette", 10, 5500, 9500, "Luce");
            Add(TransactionKind.Expense, "bollette", 18, 2500, 7000, "Gas");
            // Five grocery entries per month on fixed days, each with its own random amount.
            foreach (var day in new[] { 3, 9, 15, 21, 26 })
                Add(TransactionKind.Expense, "spesa", day, 2500, 9500, "Supermercato");
            Add(TransactionKind.Expense, "trasporti", 7, 3000, 6000, "Carburante");
            Add(TransactionKind.Expense, "trasporti", 20, 3000, 6000, "Carburante");
            foreach (var note in new[] { "Pranzo", "Cena", "Aperitivo" })
                Add(TransactionKind.Expense, "ristoranti", Day(), 1200, 6000, note);
            Add(TransactionKind.Expense, "svago", Day(), 1000, 5000, "Cinema");
            // The three optional entries appear in about 35%, 40% and 25% of months, and the
            // randomness draws happen in this order every month.
            if (Chance(0.35)) Add(TransactionKind.Expense, "salute", Day(), 1500, 8000, "Farmacia");
            if (Chance(0.40)) Add(TransactionKind.Expense, "abbigliamento", Day(), 2000, 12000, "Abbigliamento");
            if (Chance(0.25)) Add(TransactionKind.Income, "altre-entrate", Day(), 5000, 30000, "Rimborso");
        }
        return result;

        void Add(TransactionKind kind, string categoryId, int day, int lowCents, int highCents, string note)
        {
            var amount = rng.Next(lowCents, highCents) / 100m;
            // day is a day of the month, so day 1 maps to monthStart itself; entries after
            // reference are skipped, which leaves the current month partial.
            var date = Cal.Midday(monthStart.AddDays(day - 1));
            if (date > reference) return;
            // These transactions get no Id, Account or transfer target, only kind, amount, date,
            // category and note.
            result.Add(new Transaction { Kind = kind, Amount = amount, Date = date, CategoryId = categoryId, Note = note });
        }
        // Random days stop by the 28th so they fit in every month, February included.
        int Day() => rng.Next(1, 28);
        bool Chance(double probability) => rng.NextUnitDouble() < probability;
    }
}
