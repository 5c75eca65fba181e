public partial class BusinessData
{
    public CashShift OpenShift(string name, string cash, decimal opening)
    {
        CashShift cs;
        // One open shift per cash account and one per cashier name. Opening must be within
        // 0..1,000,000,000 with at most two decimals; 12.345 is rejected because Round gives
        // 12.34.
        if (!System.Linq.Enumerable.Any<FinanceCard>(FinanceCards, (FinanceCard x) => x.Id == cash && x.Kind == "Kasa") || opening < new decimal(0) || opening > new decimal(1000000000) || (opening != System.Math.Round(opening, 2)) || System.Linq.Enumerable.Any<CashShift>(CashShifts, (CashShift x) => !x.Closed && (x.CashAccount == cash || x.Name == name))) throw new System.ArgumentException("Kasa/kasiyerin açık vardiyası var veya açılış tutarı geçersiz.");
        cs = new CashShift() { Id = System.Guid.NewGuid().ToString("N"), Name = name, CashAccount = cash, Opening = opening, OpenUtc = System.DateTime.UtcNow };
        CashShifts.Add(cs);
        return cs;
    }
    public decimal ShiftExpected(string id)
    {
        // First throws InvalidOperationException for an unknown id.
        CashShift s = System.Linq.Enumerable.First<CashShift>(CashShifts, (CashShift x) => x.Id == id);
        // Expected drawer = opening + net cash-account lines of live journals tagged to this shift +
        // net movements of live entries tagged to it. Example: opening 500, sales debit 300, a payout
        // credit 120 → 680. Lines for other accounts in the same vouchers are ignored.
        return System.Linq.Enumerable.Sum<JournalLine>(System.Linq.Enumerable.Where<JournalLine>(System.Linq.Enumerable.SelectMany<JournalVoucher, JournalLine>(System.Linq.Enumerable.Where<JournalVoucher>(Journals, (JournalVoucher x) => x.CashShift == s.Id && !x.Cancelled), (JournalVoucher x) => x.Lines), (JournalLine x) => x.Account == s.CashAccount), (JournalLine x) => x.TryDebit - x.TryCredit) + s.Opening + System.Linq.Enumerable.Sum<AccountMovement>(System.Linq.Enumerable.Where<AccountMovement>(System.Linq.Enumerable.SelectMany<Entry, AccountMovement>(System.Linq.Enumerable.Where<Entry>(Entries, (Entry x) => x.CashShift == s.Id && !x.Cancelled), Movements), (AccountMovement x) => x.Account == s.CashAccount), (AccountMovement x) => x.Debit - x.Credit);
    }
    public void CloseShift(string id, decimal counted)
    {
        CashShift s;
        s = System.Linq.Enumerable.First<CashShift>(CashShifts, (CashShift x) => x.Id == id);
        // Closing twice is refused, so Counted and Expected are written once. Counted follows the
        // same range and two-decimal rule as the opening.
        if (s.Closed || counted < new decimal(0) || counted > new decimal(1000000000) || (counted != System.Math.Round(counted, 2))) throw new System.ArgumentException("Açık vardiya ve geçerli sayım gerekli.");
        s.Counted = counted;
        // Expected is frozen at close. ValidateShifts later recomputes it and fails if journals or
        // entries of the shift changed afterward.
        s.Expected = ShiftExpected(id);
        s.Closed = true;
        s.CloseUtc = System.DateTime.UtcNow;
    }
    public void ValidateShifts()
    {
        if (CashShifts == null) CashShifts = new System.Collections.Generic.List<CashShift>();
        if (System.Linq.Enumerable.Any<CashShift>(CashShifts, (CashShift x) => x == null) || System.Linq.Enumerable.Count<string>(System.Linq.Enumerable.Distinct<string>(System.Linq.Enumerable.Select<CashShift, string>(CashShifts, (CashShift x) => x.Id))) != CashShifts.Count) throw new System.IO.InvalidDataException("Vardiya kayıtları geçersiz.");
        foreach (CashShift s in CashShifts)
        {
            // For an open shift the count includes itself, so exactly 1 means no other open shift
            // shares its cash account or name.
            if (string.IsNullOrWhiteSpace(s.Id) || string.IsNullOrWhiteSpace(s.Name) || s.Opening < new decimal(0) || s.Opening > new decimal(1000000000) || (s.Opening != System.Math.Round(s.Opening, 2)) || !System.Linq.Enumerable.Any<FinanceCard>(FinanceCards, (FinanceCard x) => x.Id == s.CashAccount && x.Kind == "Kasa") || (s.OpenUtc == default(System.DateTime)) || (!s.Closed && System.Linq.Enumerable.Count<CashShift>(CashShifts, (CashShift x) => !x.Closed && (x.CashAccount == s.CashAccount || x.Name == s.Name)) != 1) || (s.Closed && (s.Counted < new decimal(0) || s.Counted > new decimal(1000000000) || (s.Counted != System.Math.Round(s.Counted, 2)) || (s.CloseUtc < s.OpenUtc) || (s.Expected != ShiftExpected(s.Id)))))
                throw new System.IO.InvalidDataException("Vardiya kasa/tarih/sayım ilişkisi geçersiz.");
        }
        foreach (Entry e in System.Linq.Enumerable.Where<Entry>(Entries, (Entry x) => !string.IsNullOrEmpty(x.CashShift)))
        {
            CashShift s = System.Linq.Enumerable.FirstOrDefault<CashShift>(CashShifts, (CashShift x) => x.Id == e.CashShift);
            // Entries may be dated on the shift's opening business day or later, never earlier.
            // Comparison is by BusinessDay, not by exact time.
            if (s == null || BusinessDay(e.Date) < BusinessDay(s.OpenUtc)) throw new System.IO.InvalidDataException("Hareket vardiya öncesine veya bilinmeyen vardiyaya kaydedilemez.");
        }
    }
    public static void StampShifts(BusinessData old, BusinessData next, ServerUser user)
    {
        CashShift b;
        CheckClosingCashEdits(old, next);
        // Shifts absent from the stored data are new. Owner, name and open time are forced from
        // the server-side user and clock, whatever the client sent.
        foreach (CashShift q in System.Linq.Enumerable.Where<CashShift>(next.CashShifts, (CashShift x) => !System.Linq.Enumerable.Any<CashShift>(old.CashShifts, (CashShift o) => o.Id == x.Id)))
        {
            CashShift s = q;
            s.Owner = user.Id;
            s.Name = user.Name;
            s.OpenUtc = System.DateTime.UtcNow;
            if (s.Closed) throw new System.ArgumentException("Yeni vardiya kapalı oluşturulamaz.");
        }
        foreach (CashShift t in next.CashShifts)
        {
            // Only an open-to-closed transition counts here. Only the owner or the "Yönetici" role
            // may close, and the close time is server-stamped.
            if ((b = System.Linq.Enumerable.FirstOrDefault<CashShift>(old.CashShifts, (CashShift x) => x.Id == t.Id)) != null && !b.Closed && t.Closed)
            {
                if (t.Owner != user.Id && user.Role != "Yönetici") throw new System.UnauthorizedAccessException("Başka kasiyerin vardiyası kapatılamaz.");
                t.CloseUtc = System.DateTime.UtcNow;
            }
        }
        // A save that closes a shift may not also add any new entry, for any account. If it did,
        // the closing expectation would be computed over movements the cashier never saw counted,
        // so the two must be saved separately.
        if (System.Linq.Enumerable.Any<CashShift>(next.CashShifts, (CashShift x) => x.Closed && System.Linq.Enumerable.Any<CashShift>(old.CashShifts, (CashShift o) => o.Id == x.Id && !o.Closed) && System.Linq.Enumerable.Any<Entry>(next.Entries, (Entry e) => !System.Linq.Enumerable.Any<Entry>(old.Entries, (Entry o) => o.Id == e.Id)))) throw new System.ArgumentException("Kasa hareketi ve vardiya kapanışını ayrı işlemlerle kaydedin.");
        CashShift open = System.Linq.Enumerable.FirstOrDefault<CashShift>(next.CashShifts, (CashShift x) => !x.Closed && x.Owner == user.Id);
        foreach (Entry e in System.Linq.Enumerable.Where<Entry>(next.Entries, (Entry x) => !System.Linq.Enumerable.Any<Entry>(old.Entries, (Entry o) => o.Id == x.Id)))
        {
            // A new entry may only name the caller's own open shift or none. It is then always
            // reassigned to that shift, or set to null when the caller has no open shift.
            if (e.CashShift != null && e.CashShift != open?.Id) throw new System.UnauthorizedAccessException("Vardiya başka kullanıcıya bağlanamaz.");
            e.CashShift = open?.Id;
            foreach (AccountMovement m in next.Movements(e))
            {
                // Any movement of a new entry that touches a cash account held by another user's
                // open shift is refused, even when the entry itself is not linked to a shift.
                if (System.Linq.Enumerable.FirstOrDefault<CashShift>(next.CashShifts, (CashShift x) => !x.Closed && x.Owner != user.Id && x.CashAccount == m.Account) != null) throw new System.UnauthorizedAccessException("Bu kasa başka kasiyerin açık vardiyasında.");
            }
        }
        // Expected is recomputed from the incoming data on the server side, so a closing amount
        // sent by the client is always overwritten.
        foreach (CashShift s in System.Linq.Enumerable.Where<CashShift>(next.CashShifts, (CashShift x) => x.Closed && System.Linq.Enumerable.Any<CashShift>(old.CashShifts, (CashShift o) => o.Id == x.Id && !o.Closed))) s.Expected = next.ShiftExpected(s.Id);
    }
    public static void ValidateShiftChanges(BusinessData old, BusinessData next)
    {
        foreach (CashShift s in old.CashShifts)
        {
            CashShift n = System.Linq.Enumerable.FirstOrDefault<CashShift>(next.CashShifts, (CashShift x) => x.Id == s.Id);
            if (n == null) throw new System.ArgumentException("Vardiya geçmişi silinemez.");
            // Compare a copy of the incoming shift, not the shift itself. While the stored shift
            // is still open, its closing fields are copied over from the stored values, so closing
            // it is allowed. Every other field, such as owner, name, account and opening, must
            // stay byte-for-byte equal in the JSON form.
            CashShift before = WireJson.Clone(n);
            if (!s.Closed)
            {
                before.Closed = s.Closed;
                before.CloseUtc = s.CloseUtc;
                before.Counted = s.Counted;
                before.Expected = s.Expected;
            }
            if (WireJson.Encode(before) != WireJson.Encode(s)) throw new System.ArgumentException("Vardiya açılışı veya kapanmış sayım değiştirilemez.");
        }
        foreach (Entry entry in System.Linq.Enumerable.Where<Entry>(old.Entries, (Entry x) => !string.IsNullOrEmpty(x.CashShift) && System.Linq.Enumerable.Any<CashShift>(old.CashShifts, (CashShift s) => s.Id == x.CashShift && s.Closed)))
        {
            // Only entries whose shift was already closed in the stored data are frozen; a missing
            // entry or any change to its serialized form is rejected, so such lines can be neither
            // edited nor removed.
            Entry candidate = System.Linq.Enumerable.FirstOrDefault<Entry>(next.Entries, (Entry x) => x.Id == entry.Id);
            if (candidate == null || WireJson.Encode(entry) != WireJson.Encode(candidate)) throw new System.ArgumentException("Kapanan vardiyanın hareketi değiştirilemez/iptal edilemez.");
        }
    }
    public System.Collections.Generic.List<BranchCard> Branches { get => branches; set => branches = value; }
    public System.Collections.Generic.List<WarehouseCard> Warehouses { get => warehouses; set => warehouses = value; }
    public System.Collections.Generic.List<FinanceCard> FinanceCards { get => finances; set => finances = value; }
    public string DefaultCash { get => defaultCash; set => defaultCash = value; }
    public string DefaultBank { get => defaultBank; set => defaultBank = value; }
    public string DefaultPos { get => defaultPos; set => defaultPos = value; }
    public string Address { get => profileAddress; set => profileAddress = value; }
    public string TaxOffice { get => profileAuthority; set => profileAuthority = value; }
    public string TaxNumber { get => profileTaxNo; set => profileTaxNo = value; }
    private void InitDefinitions()
    {
        Branches = new System.Collections.Generic.List<BranchCard>()
        {
            new BranchCard() { Id="BR-MERKEZ", Name="Merkez şube" },
            new BranchCard() { Id="BR-SUBE", Name="İkinci şube" }
        };
        Warehouses = new System.Collections.Generic.List<WarehouseCard>()
        {
            new WarehouseCard() { Id="Merkez", Name="Merkez", Branch="BR-MERKEZ" },
            new WarehouseCard() { Id="Şube", Name="Şube", Branch="BR-SUBE" }
        };
        FinanceCards = new System.Collections.Generic.List<FinanceCard>()
        {
            new FinanceCard() { Id="100 Kasa", Name="Ana kasa", Kind="Kasa" },
            new FinanceCard() { Id="102 Banka", Name="Ana banka", Kind="Banka" },
            new FinanceCard() { Id="108 POS Alacağı", Name="Kart tahsilat hesabı", Kind="POS" }
        };
        DefaultCash = "100 Kasa"; DefaultBank = "102 Banka"; DefaultPos = "108 POS Alacağı";
    }
    public string FinanceId(string requested, string kind)
    {
        // A blank request falls back to the default account for the kind; any kind other than
        // "Kasa" or "Banka" takes the POS default.
        string id = string.IsNullOrWhiteSpace(requested) ? (kind == "Kasa" ? DefaultCash : kind == "Banka" ? DefaultBank : DefaultPos) : requested;
        if (!System.Linq.Enumerable.Any<FinanceCard>(FinanceCards, (FinanceCard x) => x.Id == id && x.Kind == kind)) throw new System.ArgumentException(kind + " hesabı seçin.");
        return id;
    }
    public string CaptureFinance(string selected, string recorded, string kind)
    {
        // An explicit selection must be valid for the kind. With none, a previously recorded
        // account is kept if it still exists with that kind; otherwise the default is used.
        return !string.IsNullOrWhiteSpace(selected) ? FinanceId(selected, kind) : System.Linq.Enumerable.Any<FinanceCard>(FinanceCards, (FinanceCard x) => x.Id == recorded && x.Kind == kind) ? recorded : FinanceId(null, kind);
    }
    public bool LiquidAccount(string id)
    {
        return System.Linq.Enumerable.Any<FinanceCard>(FinanceCards, (FinanceCard x) => x.Id == id);
    }
    public bool ManualAccount(string id)
    {
        return System.Linq.Enumerable.Contains<string>(BusinessData.ManualAccounts, id) || LiquidAccount(id);
    }
    public string BaseAccount(string id)
    {
        FinanceCard card = System.Linq.Enumerable.FirstOrDefault<FinanceCard>(FinanceCards, (FinanceCard x) => x.Id == id);
        // Extra finance cards map to the base ledger code of their kind; ids that are not finance
        // cards pass through unchanged.
        return card == null ? id : card.Kind == "Kasa" ? "100 Kasa" : card.Kind == "Banka" ? "102 Banka" : "108 POS Alacağı";
    }
    public decimal CardBalance(string id)
    {
        if (!System.Linq.Enumerable.Any<FinanceCard>(FinanceCards, (FinanceCard x) => x.Id == id)) throw new System.ArgumentException("Hesap bulunamadı.");
        return System.Linq.Enumerable.Sum<AccountMovement>(System.Linq.Enumerable.Where<AccountMovement>(AllMovements(), (AccountMovement x) => x.Account == id), (AccountMovement x) => x.Debit - x.Credit);
    }
    public void ValidateDefinitions()
    {
        if (Branches == null || Warehouses == null || FinanceCards == null || Branches.Count == 0 || Warehouses.Count == 0) throw new System.ArgumentException("İşletme tanımları eksik.");
        if (System.Linq.Enumerable.Any<BranchCard>(Branches, (BranchCard x) => x == null || string.IsNullOrWhiteSpace(x.Id) || string.IsNullOrWhiteSpace(x.Name)) || System.Linq.Enumerable.Count<string>(System.Linq.Enumerable.Distinct<string>(System.Linq.Enumerable.Select<BranchCard, string>(Branches, (BranchCard x) => x.Id))) != Branches.Count) throw new System.ArgumentException("Şube tanımları geçersiz.");
        // The "Merkez" warehouse must always exist, and every warehouse must point to an existing
        // branch.
        if (System.Linq.Enumerable.Any<WarehouseCard>(Warehouses, (WarehouseCard x) => x == null || string.IsNullOrWhiteSpace(x.Id) || string.IsNullOrWhiteSpace(x.Name) || !System.Linq.Enumerable.Any<BranchCard>(Branches, (BranchCard b) => b.Id == x.Branch)) || System.Linq.Enumerable.Count<string>(System.Linq.Enumerable.Distinct<string>(System.Linq.Enumerable.Select<WarehouseCard, string>(Warehouses, (WarehouseCard x) => x.Id))) != Warehouses.Count || !System.Linq.Enumerable.Any<WarehouseCard>(Warehouses, (WarehouseCard x) => x.Id == "Merkez")) throw new System.ArgumentException("Depo tanımları geçersiz.");
        if (System.Linq.Enumerable.Any<FinanceCard>(FinanceCards, (FinanceCard x) => x == null || string.IsNullOrWhiteSpace(x.Id) || string.IsNullOrWhiteSpace(x.Name) || !System.Linq.Enumerable.Contains<string>(new string[] { "Kasa", "Banka", "POS" }, x.Kind)) || System.Linq.Enumerable.Count<string>(System.Linq.Enumerable.Distinct<string>(System.Linq.Enumerable.Select<FinanceCard, string>(FinanceCards, (FinanceCard x) => x.Id))) != FinanceCards.Count) throw new System.ArgumentException("Finans hesabı geçersiz.");
        // Each default must name an existing card of the matching kind; FinanceId throws
        // otherwise.
        FinanceId(DefaultCash, "Kasa");
        FinanceId(DefaultBank, "Banka");
        FinanceId(DefaultPos, "POS");
    }
    public void AddBranch(string id, string name)
    {
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name) || System.Linq.Enumerable.Any<BranchCard>(Branches, (BranchCard x) => x.Id == id)) throw new System.ArgumentException("Benzersiz şube kodu ve ad gerekli.");
        Branches.Add(new BranchCard() { Id = id, Name = name });
    }
    public void AddWarehouse(string id, string name, string branch)
    {
        // "|" is barred in warehouse ids.
        if (string.IsNullOrWhiteSpace(id) || id.Contains("|") || string.IsNullOrWhiteSpace(name) || System.Linq.Enumerable.Any<WarehouseCard>(Warehouses, (WarehouseCard x) => x.Id == id) || !System.Linq.Enumerable.Any<BranchCard>(Branches, (BranchCard x) => x.Id == branch)) throw new System.ArgumentException("Benzersiz depo kodu, ad ve geçerli şube gerekli.");
        Warehouses.Add(new WarehouseCard() { Id = id, Name = name, Branch = branch });
    }
    public void AddFinance(string id, string name, string kind, string detail)
    {
        // A finance id may not clash with an existing card, a chart code or a fixed account, so
        // movements on it stay unambiguous.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name) || System.Linq.Enumerable.Any<FinanceCard>(FinanceCards, (FinanceCard x) => x.Id == id) || System.Linq.Enumerable.Any<LedgerAccount>(Chart, (LedgerAccount x) => x.Id == id) || !System.Linq.Enumerable.Contains<string>(new string[] { "Kasa", "Banka", "POS" }, kind) || System.Linq.Enumerable.Contains<string>(BusinessData.Accounts, id)) throw new System.ArgumentException("Benzersiz hesap kodu, ad ve tür gerekli.");
        FinanceCards.Add(new FinanceCard() { Id = id, Name = name, Kind = kind, Detail = detail });
    }
    public System.Collections.Generic.List<Entry> PostDocument(string type, string number, string party, System.DateTime date, string depot, string note, System.Collections.Generic.List<DocumentLine> lines)
    {
        System.Collections.Generic.List<Entry> result;
        string group;
        BusinessData shadow;
        Entry e;
        if (type != "Satış" && type != "Alış") throw new System.ArgumentException("Belge türü geçersiz.");
        number = (number ?? "").Trim();
        if (string.IsNullOrWhiteSpace(number) || number.Length > 50) throw new System.ArgumentException("Belge numarası gerekli (en fazla 50 karakter).");
        // Document numbers are unique across all entry types, and the check uses the trimmed
        // value.
        if (System.Linq.Enumerable.Any<Entry>(Entries, (Entry x) => x.DocumentNo == number)) throw new System.ArgumentException("Bu belge numarası zaten kullanılmış.");
        if (lines == null || lines.Count == 0) throw new System.ArgumentException("En az bir ürün satırı ekleyin.");
        result = new System.Collections.Generic.List<Entry>();
        // All lines of one document share a group id, which HistoryDocumentKeys uses to gather
        // sibling lines.
        group = System.Guid.NewGuid().ToString("N");
        System.Web.Script.Serialization.JavaScriptSerializer js = new System.Web.Script.Serialization.JavaScriptSerializer() { MaxJsonLength = 10000000 };
        // The JSON round trip gives a separate copy. Each line is posted there first, so a failing
        // line throws before anything reaches Entries, and the real data is left unchanged.
        shadow = js.Deserialize<BusinessData>(WireJson.UnsetDates(new System.Web.Script.Serialization.JavaScriptSerializer() { MaxJsonLength = 10000000 }.Serialize(this)));
        foreach (DocumentLine line in lines)
        {
            e = new Entry()
            {
                Id = System.Guid.NewGuid().ToString("N"),
                Group = group,
                DocumentNo = number.Trim(),
                Type = type,
                Date = date,
                Party = party,
                Item = line.Item,
                Tracking = WireJson.Clone(line.Tracking),
                Qty = line.Qty,
                Price = line.Price,
                Discount = line.Discount,
                VatRate = line.VatRate,
                TaxIncluded = line.TaxIncluded,
                From = type == "Satış" ? depot : "",
                To = type == "Alış" ? depot : "",
                Note = note
            };
            shadow.Post(e);
            result.Add(e);
        }

        Entries.AddRange(result);
        return result;
    }
    private static bool TradeEntry(Entry e)
    {
        return e.Type == "Satış" || e.Type == "Alış";
    }
    public System.Collections.Generic.List<string> HistoryDocumentKeys(string reference)
    {
        System.Collections.Generic.HashSet<string> keys;
        if (string.IsNullOrWhiteSpace(reference) || reference.Length > 100) throw new System.ArgumentException("Geçerli belge/hareket kimliği gerekli.");
        keys = new System.Collections.Generic.HashSet<string>(System.Linq.Enumerable.Select<Entry, string>(System.Linq.Enumerable.Where<Entry>(Entries, (Entry x) => DocumentKey(x) == reference), DocumentKey));
        Entry entry = System.Linq.Enumerable.FirstOrDefault<Entry>(Entries, (Entry x) => x.Id == reference);
        if (entry != null)
        {
            foreach (Entry sibling in System.Linq.Enumerable.Where<Entry>(Entries, (Entry x) => !string.IsNullOrEmpty(entry.Group) && x.Group == entry.Group)) keys.Add(DocumentKey(sibling));
            Entry current = entry;
            System.Collections.Generic.HashSet<string> seen = new System.Collections.Generic.HashSet<string>();
            // The return chain is followed through ReturnOf. The seen set stops cycles, and a
            // dangling reference ends the walk.
            while (current != null && seen.Add(current.Id))
            {
                if (TradeEntry(current)) keys.Add(DocumentKey(current));
                if (string.IsNullOrEmpty(current.ReturnOf)) break;
                current = System.Linq.Enumerable.FirstOrDefault<Entry>(Entries, (Entry x) => x.Id == current.ReturnOf);
            }
            foreach (Settlement s in System.Linq.Enumerable.Where<Settlement>(Settlements, (Settlement x) => x.Payment == entry.Id)) keys.Add(s.Document);
            foreach (Entry settlement in System.Linq.Enumerable.Where<Entry>(Entries, (Entry x) => x.SettledEntry == entry.Id && !string.IsNullOrEmpty(x.SettlementDocument))) keys.Add(settlement.SettlementDocument);
            if (!string.IsNullOrEmpty(entry.SettlementDocument)) keys.Add(entry.SettlementDocument);
        }
        // Keys that match no current entry, such as settlement documents, are dropped. Ordinal
        // sorting keeps the output stable regardless of culture.
        System.Collections.Generic.List<string> ordered = System.Linq.Enumerable.ToList<string>(System.Linq.Enumerable.OrderBy<string, string>(System.Linq.Enumerable.Where<string>(keys, (string k) => System.Linq.Enumerable.Any<Entry>(Entries, (Entry x) => DocumentKey(x) == k)), (string x) => x, System.StringComparer.Ordinal));
        return ordered;
    }
}
