using System.Collections.Generic;

public partial class BusinessData
{
    /// <summary>
    /// Holds the full account label, code followed by the Turkish name, so any lookup that matches
    /// this string must use the same text exactly.
    /// </summary>
    public const string GivenAdvanceAccount = "159 Verilen sipariş avansları";
    public const string ReceivedAdvanceAccount = "340 Alınan sipariş avansları";
    /// <summary>
    /// Prefix joined to a production job reference in generated material requests; changing it
    /// breaks matching against requests already saved with the old text.
    /// </summary>
    private const string MaterialRequestPrefix = "MRP kaynak iş emri: ";
    /// <summary>
    /// Fixed description placed ahead of the plan summary text on each generated material request
    /// draft.
    /// </summary>
    private const string MaterialRequestDescription = "Çok seviyeli net ihtiyaç taslağı. Fiyat, vergi ve tedarik tarihi teklif aşamasında belirlenir. Plan özeti: ";
    /// <summary>
    /// Static readonly arrays can still have their elements changed by any caller; only the
    /// references are fixed.
    /// </summary>
    public static readonly string[] AdvanceTypes = { "Müşteri avansı", "Tedarikçi avansı", "Müşteri avans mahsubu", "Tedarikçi avans mahsubu", "Müşteri avans iadesi", "Tedarikçi avans iadesi" };
    public static readonly string[] Accounts = { "120 Cari", "153 Stok", GivenAdvanceAccount, "320 Tedarikçi", ReceivedAdvanceAccount, "600 Satış", "679 Diğer Gelir", "770 Gider" };
    public static readonly string[] EDocumentKinds = { "e-Fatura", "e-Arşiv", "e-İrsaliye" };
    public static readonly string[] AccountClasses = { "Varlık", "Borç", "Özkaynak", "Gelir", "Gider" };
    public static readonly string[] ManualAccounts = { "120 Cari", "153 Stok", "320 Tedarikçi", "600 Satış", "679 Diğer Gelir", "770 Gider" };
    public static readonly string[] ProductionTypes = { "Üretim girişi", "Üretim sarfı", "Üretim firesi" };
    public static readonly string[] TrackingModes = { "Yok", "Lot", "Seri" };
    private List<ItemCard> items;
    private List<PartyCard> parties;
    private List<Entry> entries;
    private List<ServiceCard> services;
    /// <summary>
    /// Path of the file last loaded or saved.
    /// </summary>
    private string lastPath;
    private List<CashShift> cashShifts;
    private List<BranchCard> branches;
    private List<WarehouseCard> warehouses;
    private List<FinanceCard> finances;
    private string profileName;
    private string profileTaxNo;
    private string profileAuthority;
    private string profileLogo;
    private string profileAddress;
    private string profileContact;
    private string defaultCash, defaultBank, defaultPos;
    private List<string> costCenters;

    private List<FixedAssetCard> assets;
    private List<LedgerAccount> ledgerAccounts;
    private List<JournalVoucher> vouchers;
    private List<string> recentFiles;
    private List<CartDraft> cartDrafts;
    private List<OutsideOrder> outsideOrders;
    private List<PeriodLockEvent> periodLockEvents;
    private List<ProductRecipe> recipes;
    private List<ProductionJob> productionJobs;
    private List<ScaleBarcodeRule> scaleRules;
    private List<ServiceCase> serviceCases;
    private List<Settlement> settlements;
    private List<StockQualityEvent> stockQualityEvents;
    private List<TradePlan> tradePlans;
    private List<VatCategoryDefault> vatDefaults;
    private List<VatChangeEvent> vatChangeEvents;
}
