/*
 * Tests the window's data methods without showing it: creating tables, parsing and formatting
 * Brazilian numbers, user login, customer upserts, adding products, transfers, store round trips
 * and delivery print text. Each test builds its own window with a unique temporary store path, so
 * tests do not share saved data.
 */
using System;
using System.IO;
using System.Linq;
using RestaurantePro.Windows;
using Xunit;
using static RestaurantePro.Windows.MainWindow;

public class MainWindowDataTests
{
    /// <summary>
    /// A new GUID file name in the temp folder keeps each test's store apart from every other test.
    /// </summary>
    private static MainWindow NewWindow() =>
        new() { StorePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json") };

    [Fact]
    public void CreateTablesRange_AddsMissingTablesAndReturnsFirstBoardIndex()
    {
        var window = NewWindow();
        // The first call creates tables 10 to 12 as free "MESA" tables numbered with six digits,
        // and returns 0, the sorted index of table 10.
        Assert.Equal(0, window.CreateTablesRange(10, 3));
        Assert.Equal(new[] { "000010", "000011", "000012" }, window.SortedTables().Select(t => t.Number));
        Assert.All(window.Tables, t => Assert.Equal(("MESA", FreeStatus), (t.Kind, t.Status)));

        window.Tables[0].Status = BusyStatus;
        // Tables 11 and 12 already exist, so only table 13 is added. The return value is 1, the
        // sorted index of table 11, and the existing table keeps its busy status.
        Assert.Equal(1, window.CreateTablesRange(11, 3));
        Assert.Equal(4, window.Tables.Count);
        Assert.Equal(BusyStatus, window.Tables[0].Status);

        // Every number from 10 to 13 already exists, so nothing is added and -1 is returned.
        Assert.Equal(-1, window.CreateTablesRange(10, 4));
        Assert.Equal(4, window.Tables.Count);
    }

    [Fact]
    public void ParseMoneyAndParseInt_ReadBrazilianTextOrGiveTheFallback()
    {
        // Uses Brazilian format, with a dot for thousands and a comma for decimals. Blank or
        // unreadable text returns the given fallback.
        Assert.Equal(1234.50m, ParseMoney("1.234,50", 0));
        Assert.Equal(-1m, ParseMoney("  ", -1));
        Assert.Equal(7m, ParseMoney("abc", 7));
        Assert.Equal(12, ParseInt(" 12 ", 0));
        // "1,5" is not a whole number, so ParseInt returns the fallback 3.
        Assert.Equal(3, ParseInt("1,5", 3));
        Assert.Equal("R$ 1.234,50", Money(1234.5m));
    }

    [Fact]
    public void FindAuthenticatedUser_NeedsLoginPinAndPermission()
    {
        var window = NewWindow();
        window.Users.Add(new UserAccount { Name = "ANA", Pin = "1234", Role = "CAIXA", Number = 5 });
        window.Users.Add(new UserAccount { Name = "RUI", Pin = "9999", Role = "GARCOM", Number = 6 });

        // The login matches the name without regard to case, or the staff number as text, and the
        // PIN must match too.
        Assert.Equal("ANA", window.FindAuthenticatedUser("ana", "1234", IsCashUser)?.Name);
        Assert.Equal("ANA", window.FindAuthenticatedUser("5", "1234", IsCashUser)?.Name);
        Assert.Null(window.FindAuthenticatedUser("ANA", "0000", IsCashUser));
        // RUI has a valid PIN but the GARCOM role, so he fails IsCashUser until CanCash is set
        // below.
        Assert.Null(window.FindAuthenticatedUser("RUI", "9999", IsCashUser));
        // An empty login finds no user even when the permission check always passes.
        Assert.Null(window.FindAuthenticatedUser("", "", _ => true));
        window.Users[1].CanCash = true;
        Assert.NotNull(window.FindAuthenticatedUser("6", "9999", IsCashUser));
        // The next staff number is one above the highest used, here 6 + 1.
        Assert.Equal(7, window.GetNextStaffNumber());
    }

    [Fact]
    public void UpsertCustomerRecord_UpdatesByCpfPhoneOrNameElseAdds()
    {
        var window = NewWindow();
        var first = window.UpsertCustomerRecord("111", "ANA", "9999", "RUA A", "CENTRO", "");
        // The same CPF updates the existing record in place instead of adding a new one.
        Assert.Same(first, window.UpsertCustomerRecord("111", "ANA SILVA", "8888", "RUA B", "CENTRO", "x"));
        Assert.Equal(("ANA SILVA", "RUA B"), (first.Name, first.Address));
        // With an empty CPF, the phone 8888, set by the previous update, finds the same record.
        Assert.Same(first, window.UpsertCustomerRecord("", "OUTRO", "8888", "", "", ""));
        var byName = window.UpsertCustomerRecord("", "BIA", "", "", "", "");
        // With no CPF or phone, the name matches without regard to case.
        Assert.Same(byName, window.UpsertCustomerRecord("", "bia", "", "RUA C", "", ""));
        window.UpsertCustomerRecord("222", "CAIO", "", "", "", "");
        // ANA SILVA, BIA and CAIO give three customers; the matched calls added none.
        Assert.Equal(3, window.Customers.Count);
    }

    [Fact]
    public void AddProductToBoard_AddsOneUnitAndOccupiesTheTable()
    {
        var window = NewWindow();
        window.CreateTablesRange(1, 1);
        var table = window.Tables[0];
        var product = new ProductTile { Code = "000001", Name = "SUCO", Price = 7.5m, Sector = "BAR" };

        window.AddProductToBoard(table, product);
        window.AddProductToBoard(table, product);

        // Each add makes a separate line of quantity 1 rather than raising the quantity, so two
        // adds of 7.5 give two lines and a total of 15.
        Assert.Equal(2, table.Lines.Count);
        Assert.Equal(("SUCO", 1m, "BAR"), (table.Lines[0].Name, table.Lines[0].Quantity, table.Lines[0].Sector));
        Assert.Equal(15m, table.Total);
        Assert.Equal(BusyStatus, table.Status);
    }

    [Fact]
    public void TransferBoard_MovesToFreeTableAndMergesIntoOccupiedOne()
    {
        var window = NewWindow();
        window.CreateTablesRange(1, 3);
        var (source, free, busy) = (window.Tables[0], window.Tables[1], window.Tables[2]);
        window.AddProductToBoard(source, new ProductTile { Name = "A", Price = 10 });
        source.CustomerName = "ANA";
        source.Payments.Add(new PaymentLine { Amount = 4 });
        window.AddProductToBoard(busy, new ProductTile { Name = "B", Price = 5 });

        window.TransferBoard(source, free);
        // Moving to a free table carries the lines, payments and customer over and marks the
        // target busy, while the source is cleared and freed.
        Assert.Equal((10m, 1, "ANA", BusyStatus), (free.Total, free.Payments.Count, free.CustomerName, free.Status));
        Assert.Equal((0, 0, 0m, FreeStatus), (source.Lines.Count, source.Payments.Count, source.Total, source.Status));

        window.TransferBoard(free, busy);
        // Merging into an occupied table adds the lines (10 + 5 = 15) and payments, but the target
        // keeps its own empty customer name.
        Assert.Equal((15m, 2, 1, ""), (busy.Total, busy.Lines.Count, busy.Payments.Count, busy.CustomerName));
        Assert.Equal((0, FreeStatus), (free.Lines.Count, free.Status));
    }

    [Fact]
    public void SaveStoreThenLoadStore_GivesTheSameData()
    {
        var window = NewWindow();
        // Loading a store file that does not exist gives empty lists.
        window.LoadStore();
        Assert.Empty(window.Products);
        window.Products.Add(new ProductTile { Code = "000001", Name = "PIZZA", Price = 40, StockQuantity = 3 });
        window.Products[0].StockHistory.Add(new StockMovement { Type = "ENTRADA", Quantity = 3 });
        window.Categories.Add(new CategoryTile("BEBIDAS"));
        window.CreateTablesRange(1, 2);
        window.AddProductToBoard(window.Tables[1], window.Products[0]);
        window.Users.Add(new UserAccount { Name = "ANA", Pin = "1", Number = 2, CanCash = true });
        window.CashMovements.Add(new CashMovement { Type = "ENTRADA", Amount = 20 });
        window.SaveStore();

        var loaded = new MainWindow { StorePath = window.StorePath };
        loaded.LoadStore();
        // The file is deleted right after reloading, so assertion failures do not leave it behind.
        File.Delete(window.StorePath);

        // After product 000001 is reloaded, the next code is 000002.
        Assert.Equal("000002", loaded.NextProductCode());
        Assert.Equal(3m, loaded.Products[0].StockHistory[0].Quantity);
        Assert.Equal("BEBIDAS", loaded.Categories[0].Name);
        Assert.Equal((40m, BusyStatus), (loaded.Tables[1].Total, loaded.Tables[1].Status));
        Assert.Equal((2, true), (loaded.Users[0].Number, loaded.Users[0].CanCash));
        Assert.Equal(20m, loaded.CashMovements[0].Amount);
    }

    [Fact]
    public void BuildDeliveryPrintText_ListsTheOrderAndNarrowsTheSmallSlip()
    {
        var window = NewWindow();
        var order = new TableTile { Number = "D00001", Kind = "DELIVERY", Detail = "ENTREGA CENTRO", CustomerName = "ANA",
            Phone = "9999", Address = "RUA A", Driver = "RUI", Notes = "SEM CEBOLA" };
        window.AddProductToBoard(order, new ProductTile { Name = "PIZZA", Price = 40 });

        // "GRANDE" is the wide slip, which the test expects to use a 48-dash rule.
        var text = window.BuildDeliveryPrintText(order, "CENTRO", "GRANDE");
        foreach (var part in new[] { "D00001", "ENTREGA CENTRO", "Bairro: CENTRO", "ANA", "9999", "RUA A", "RUI", "1 x PIZZA", "R$ 40,00", "SEM CEBOLA" })
        {
            Assert.Contains(part, text);
        }

        Assert.Contains(new string('-', 48), text);
        // The "PEQUENO" slip is expected to have no run of 33 dashes, so its rules are narrower.
        Assert.DoesNotContain(new string('-', 33), window.BuildDeliveryPrintText(order, "", "PEQUENO"));
    }
}
