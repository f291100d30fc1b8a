/*
 * Keeps the lists the point-of-sale window works on, from products and staff to tables, delivery
 * orders and cash movements, with the rules applied to them: pt-BR parsing, next-number
 * generation, table creation, customer upsert, login lookup, delivery print text and moving lines
 * between boards. Tables and deliveries are both TableTile boards, and MarkOccupied recomputes
 * their totals after AddProductToBoard or TransferBoard changes their lines. SaveStore writes
 * everything as one JSON document at StorePath. LoadStore swaps in the lists it reads, so a list
 * reference taken before a load still points at the old list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace RestaurantePro.Windows;

// The window's data and its rules. This part uses no WPF type, so the tests compile it alone.
public partial class MainWindow
{
    /// <summary>
    /// The two statuses set here: MarkOccupied makes a free board with lines busy, and
    /// TransferBoard frees the emptied source. Comparisons are exact and case-sensitive.
    /// </summary>
    public const string FreeStatus = "LIVRE";
    public const string BusyStatus = "OCUPADA";

    /// <summary>
    /// Comma is the decimal separator and dot the group separator: Money(1234.5) gives "R$
    /// 1.234,50", and ParseMoney reads that back as 1234.5.
    /// </summary>
    public static readonly CultureInfo Brazil = CultureInfo.GetCultureInfo("pt-BR");

    public sealed class ProductTile
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public decimal CostPrice { get; set; }
        public decimal Price { get; set; }
        public decimal StockQuantity { get; set; }
        public decimal MinimumStock { get; set; }
        public string Sector { get; set; } = "COZINHA";
        public bool IsPizza { get; set; }
        public bool Active { get; set; } = true;
        public List<StockMovement> StockHistory { get; set; } = new();
        public string PriceText => Money(Price);
        /// <summary>
        /// Margin is taken over the sale price, not over cost: price 20 and cost 15 give 5 / 20 *
        /// 100 = 25. A price of zero or less shows 0. The number is formatted with the current
        /// culture, not Brazil.
        /// </summary>
        public string ProfitMarginText => $"margem {(Price > 0 ? (Price - CostPrice) / Price * 100 : 0):N2}%";
        /// <summary>
        /// Equal counts as low: stock 5 with minimum 5 is low, and so is 0 with 0.
        /// </summary>
        public bool IsLowStock => StockQuantity <= MinimumStock;
        public string StockStatusText => IsLowStock ? "Estoque baixo" : "Estoque ok";
        public override string ToString() => $"{Code}  {Name}  {PriceText}";
    }

    public sealed class CategoryTile
    {
        public CategoryTile(string name) => Name = name;
        public string Name { get; set; }
        public override string ToString() => Name;
    }

    /// <summary>
    /// Total is derived here, but the board's own Total is stored, so after a quantity or price
    /// changes the board total has to be summed again, as MarkOccupied does.
    /// </summary>
    public sealed class TicketLine
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public string Sector { get; set; } = "";
        public decimal Total => Quantity * UnitPrice;
        public override string ToString() => $"{Quantity:N0} x {Name}  {Money(Total)}";
    }

    public sealed class PaymentLine
    {
        public string Payer { get; set; } = "";
        public string Method { get; set; } = "";
        public decimal Amount { get; set; }
        public DateTime When { get; set; }
        public override string ToString() => $"{Payer}  {Method}  {Money(Amount)}";
    }

    /// <summary>
    /// A dining table, or a delivery order when Kind is "DELIVERY"; any other Kind is labelled as a
    /// table. Total is stored, not derived from Lines, so code that edits Lines directly must
    /// update it too.
    /// </summary>
    public sealed class TableTile
    {
        public string Number { get; set; } = "";
        public string Kind { get; set; } = "MESA";
        public string Status { get; set; } = FreeStatus;
        public string CustomerName { get; set; } = "";
        public string CustomerCpf { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Address { get; set; } = "";
        public string District { get; set; } = "";
        public string Detail { get; set; } = "";
        public string Driver { get; set; } = "";
        public string Notes { get; set; } = "";
        public decimal Total { get; set; }
        public List<TicketLine> Lines { get; set; } = new();
        public List<PaymentLine> Payments { get; set; } = new();
        public override string ToString() => $"{BoardKindLabel(this)} {Number}  {Status}  {Money(Total)}";
    }

    public sealed class UserAccount
    {
        public string Name { get; set; } = "";
        public string Pin { get; set; } = "";
        public string Role { get; set; } = "CAIXA";
        public int Number { get; set; }
        public bool IsMaster { get; set; }
        public bool CanTransfer { get; set; }
        public bool CanCancel { get; set; }
        public bool CanDiscount { get; set; }
        public bool CanManageProducts { get; set; }
        public bool CanReports { get; set; }
        public bool CanCash { get; set; }
        public override string ToString() => $"{StaffNumber(this)} {Name} ({Role})".Trim();
    }

    public sealed class CustomerRecord
    {
        public string Cpf { get; set; } = "";
        public string Name { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Address { get; set; } = "";
        public string District { get; set; } = "";
        public string Notes { get; set; } = "";
        public override string ToString() => $"{Name}  {Phone}  {Address}";
    }

    public sealed class StockMovement
    {
        public string ProductCode { get; set; } = "";
        public string Type { get; set; } = "";
        public decimal Quantity { get; set; }
        public string Reason { get; set; } = "";
        public DateTime When { get; set; }
        public string Display => $"{When:dd/MM HH:mm} {Type} {Quantity:N0} - {Reason}";
    }

    public sealed class CashMovement
    {
        public string Type { get; set; } = "";
        public decimal Amount { get; set; }
        public string Reason { get; set; } = "";
        public string User { get; set; } = "";
        public DateTime When { get; set; }
        public override string ToString() => $"{When:dd/MM HH:mm}  {CashMovementLabel(Type)}  {Money(Amount)}  {User}  {Reason}".TrimEnd();
    }

    /// <summary>
    /// Shape of the store file. SaveStore fills it with the live lists themselves, and LoadStore
    /// adopts the deserialized lists as they are.
    /// </summary>
    public sealed class StoreData
    {
        public List<ProductTile> Products { get; set; } = new();
        public List<CategoryTile> Categories { get; set; } = new();
        public List<UserAccount> Users { get; set; } = new();
        public List<CustomerRecord> Customers { get; set; } = new();
        public List<TableTile> Tables { get; set; } = new();
        public List<TableTile> DeliveryTiles { get; set; } = new();
        public ObservableCollection<CashMovement> CashMovements { get; set; } = new();
        public decimal CashTotal { get; set; }
        public bool CashOpen { get; set; }
        public string CurrentUser { get; set; } = "";
    }

    /// <summary>
    /// Only LoadStore replaces these lists; a control given one as ItemsSource keeps the instance
    /// it received.
    /// </summary>
    public List<ProductTile> Products { get; private set; } = new();
    public List<CategoryTile> Categories { get; private set; } = new();
    public List<UserAccount> Users { get; private set; } = new();
    public List<CustomerRecord> Customers { get; private set; } = new();
    public List<TableTile> Tables { get; private set; } = new();
    public List<TableTile> DeliveryTiles { get; private set; } = new();
    public ObservableCollection<CashMovement> CashMovements { get; private set; } = new();
    private decimal _cashTotal;
    private bool _cashOpen;
    private string _currentUser = "";

    public string StorePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RestaurantePro", "store.json");

    public bool IsCashOpen() => _cashOpen;

    /// <summary>
    /// Strips an "R$" prefix and trims, then parses with pt-BR rules that allow a sign and group
    /// and decimal separators: "R$ 1.234,50" gives 1234.50. A dot is read as a group separator, so
    /// "12.50" gives 1250. Null, empty or unparseable text returns fallback.
    /// </summary>
    public static decimal ParseMoney(string text, decimal fallback) =>
        decimal.TryParse((text ?? "").Replace("R$", "").Trim(), NumberStyles.Number, Brazil, out var value) ? value : fallback;

    /// <summary>
    /// Integer style allows only surrounding whitespace and a leading sign, so "1.000" or "12,5"
    /// return fallback, as do null and empty text.
    /// </summary>
    public static int ParseInt(string text, int fallback) =>
        int.TryParse((text ?? "").Trim(), NumberStyles.Integer, Brazil, out var value) ? value : fallback;

    public static string Money(decimal value) => "R$ " + value.ToString("N2", Brazil);

    public static string BoardKindLabel(TableTile board) => board.Kind == "DELIVERY" ? "Delivery" : "Mesa";

    public static bool HasReceivedPayment(TableTile board) => board.Payments.Any(payment => payment.Amount > 0);

    public static string CashMovementLabel(string type) => type switch
    {
        "ABERTURA" => "Abertura de caixa",
        "FECHAMENTO" => "Fechamento de caixa",
        "ENTRADA" => "Entrada no caixa",
        "RETIRADA" => "Retirada do caixa",
        _ => type
    };

    public static string StaffNumber(UserAccount user) => user.Number > 0 ? user.Number.ToString(Brazil) : "";

    public static bool IsCashUser(UserAccount user) => user.IsMaster || user.CanCash || user.Role is "CAIXA" or "GERENTE";

    /// <summary>
    /// Highest number plus one, so gaps are not reused: numbers 1 and 5 give 6, and no users give
    /// 1.
    /// </summary>
    public int GetNextStaffNumber() => Users.Select(user => user.Number).DefaultIfEmpty(0).Max() + 1;

    /// <summary>
    /// Codes are read as integers, with non-numeric ones counting as 0, and the result is padded to
    /// six digits: "000007" and "ABC" give "000008", and an empty list gives "000001".
    /// </summary>
    public string NextProductCode() =>
        (Products.Select(product => ParseInt(product.Code, 0)).DefaultIfEmpty(0).Max() + 1).ToString("000000");

    /// <summary>
    /// Ordinal order matches numeric order only for numbers of equal width, which the six-digit
    /// padding keeps; "10" would sort before "9".
    /// </summary>
    public List<TableTile> SortedTables() => Tables.OrderBy(table => table.Number, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Adds tables numbered start to start + count - 1, padded to six digits, and skips numbers
    /// that already exist. It returns the sorted index of the table numbered start, or -1 when
    /// nothing was added, which includes count &lt;= 0. Example: start 5 and count 3 with 000006
    /// present add 000005 and 000007 and return the index of 000005.
    /// </summary>
    public int CreateTablesRange(int start, int count)
    {
        var added = 0;
        for (var number = start; number < start + count; number++)
        {
            var text = number.ToString("000000");
            if (Tables.All(table => table.Number != text))
            {
                Tables.Add(new TableTile { Number = text, Kind = "MESA", Status = FreeStatus });
                added++;
            }
        }

        var first = start.ToString("000000");
        // When anything was added, the table numbered start exists, because the first loop pass
        // either found it or added it, so FindIndex cannot return -1 here.
        return added == 0 ? -1 : SortedTables().FindIndex(table => table.Number == first);
    }

    /// <summary>
    /// The lookup key is the first non-blank input: CPF, else phone, else name ignoring case. CPF
    /// and phone must match exactly. A found record takes all six values, blanks included, and when
    /// nothing matches a new record is appended.
    /// </summary>
    public CustomerRecord UpsertCustomerRecord(string cpf, string name, string phone, string address, string district, string notes)
    {
        var customer = !string.IsNullOrWhiteSpace(cpf) ? Customers.FirstOrDefault(item => item.Cpf == cpf)
            : !string.IsNullOrWhiteSpace(phone) ? Customers.FirstOrDefault(item => item.Phone == phone)
            : Customers.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
        if (customer is null)
        {
            customer = new CustomerRecord();
            Customers.Add(customer);
        }

        customer.Cpf = cpf;
        customer.Name = name;
        customer.Phone = phone;
        customer.Address = address;
        customer.District = district;
        customer.Notes = notes;
        return customer;
    }

    /// <summary>
    /// The login is trimmed and matched against Name ignoring case, or against the staff-number
    /// text exactly. The password is compared as given, untrimmed, and allowed filters the
    /// candidate; the first user passing all three wins. A blank login returns null.
    /// </summary>
    public UserAccount? FindAuthenticatedUser(string login, string password, Func<UserAccount, bool> allowed)
    {
        var key = (login ?? "").Trim();
        if (key.Length == 0)
        {
            return null;
        }

        return Users.FirstOrDefault(user =>
            (string.Equals(user.Name, key, StringComparison.OrdinalIgnoreCase) || StaffNumber(user) == key) &&
            user.Pin == password && allowed(user));
    }

    /// <summary>
    /// The separator is 32 dashes for "PEQUENO" and 48 for any other size. The district comes from
    /// the argument, not order.District, and Obs is printed only for non-blank notes.
    /// </summary>
    public string BuildDeliveryPrintText(TableTile order, string district, string printSize)
    {
        var rule = new string('-', printSize == "PEQUENO" ? 32 : 48);
        var text = new StringBuilder();
        text.AppendLine($"PEDIDO {order.Number}");
        text.AppendLine(order.Detail);
        text.AppendLine(rule);
        text.AppendLine($"Cliente: {order.CustomerName}");
        text.AppendLine($"Bairro: {district}");
        text.AppendLine($"Telefone: {order.Phone}");
        text.AppendLine($"Endereco: {order.Address}");
        text.AppendLine($"Entregador: {order.Driver}");
        text.AppendLine(rule);
        foreach (var line in order.Lines)
        {
            text.AppendLine($"{line.Quantity:N0} x {line.Name}");
            text.AppendLine($"    {Money(line.Total)}");
        }

        text.AppendLine(rule);
        text.AppendLine($"TOTAL: {Money(order.Total)}");
        if (!string.IsNullOrWhiteSpace(order.Notes))
        {
            text.AppendLine($"Obs: {order.Notes}");
        }

        return text.ToString();
    }

    /// <summary>
    /// Sums Total again from the lines and turns a free board with lines busy. It never sets a
    /// board back to free, and a board with any other status keeps it.
    /// </summary>
    private static void MarkOccupied(TableTile board)
    {
        board.Total = board.Lines.Sum(line => line.Total);
        if (board.Status == FreeStatus && board.Lines.Count > 0)
        {
            board.Status = BusyStatus;
        }
    }

    /// <summary>
    /// Customer fields are copied only onto a target with no lines and no payments, so an occupied
    /// target keeps its customer. Lines and payments are appended and the target total is
    /// recomputed. Then the source is emptied, zeroed and freed, but its customer fields stay as
    /// they were.
    /// </summary>
    public void TransferBoard(TableTile source, TableTile target)
    {
        if (target.Lines.Count == 0 && target.Payments.Count == 0)
        {
            target.CustomerName = source.CustomerName;
            target.CustomerCpf = source.CustomerCpf;
            target.Phone = source.Phone;
            target.Address = source.Address;
            target.District = source.District;
            target.Notes = source.Notes;
        }

        // The same TicketLine and PaymentLine objects now sit in the target; clearing the source
        // lists afterwards removes only the source's references.
        target.Lines.AddRange(source.Lines);
        target.Payments.AddRange(source.Payments);
        MarkOccupied(target);
        source.Lines.Clear();
        source.Payments.Clear();
        source.Total = 0;
        source.Status = FreeStatus;
    }

    /// <summary>
    /// Each call adds a separate line of quantity 1, even for a product already on the board. It
    /// snapshots name, price and sector, so later product edits leave existing lines unchanged.
    /// </summary>
    public TicketLine AddProductToBoard(TableTile board, ProductTile product)
    {
        var line = new TicketLine
        {
            Code = product.Code,
            Name = product.Name,
            Quantity = 1,
            UnitPrice = product.Price,
            Sector = product.Sector
        };
        board.Lines.Add(line);
        MarkOccupied(board);
        return line;
    }

    public void SaveStore()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(new StoreData
        {
            Products = Products, Categories = Categories, Users = Users, Customers = Customers, Tables = Tables,
            DeliveryTiles = DeliveryTiles, CashMovements = CashMovements, CashTotal = _cashTotal,
            CashOpen = _cashOpen, CurrentUser = _currentUser
        }));
    }

    /// <summary>
    /// A missing file or a JSON null gives an empty store, while malformed JSON throws. Each list
    /// is replaced by the deserialized one rather than filled in place.
    /// </summary>
    public void LoadStore()
    {
        var store = File.Exists(StorePath)
            ? JsonSerializer.Deserialize<StoreData>(File.ReadAllText(StorePath)) ?? new StoreData()
            : new StoreData();
        Products = store.Products;
        Categories = store.Categories;
        Users = store.Users;
        Customers = store.Customers;
        Tables = store.Tables;
        DeliveryTiles = store.DeliveryTiles;
        CashMovements = store.CashMovements;
        _cashTotal = store.CashTotal;
        _cashOpen = store.CashOpen;
        _currentUser = store.CurrentUser;
    }
}
