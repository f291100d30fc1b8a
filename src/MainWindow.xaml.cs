/*
 * Nested state classes that back MainWindow's pop-up dialogs: creating a range of tables, taking a
 * payment, searching and editing products, editing users, creating delivery orders and showing
 * stock for one product. Each class holds references to its dialog's controls and to the owning
 * MainWindow, and its methods are the event handlers for those controls. A typical handler reads
 * text boxes through ParseInt or ParseMoney, rejects bad input with a message in the dialog,
 * changes the owner's collections, calls SaveStore, and then refreshes the owner's board or lists.
 * The owner's data is shared through the owner reference, so any change made here is visible to
 * the main window at once. The small choice classes each belong to one button and write the choice
 * back into the shared DeliveryDialogState.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Security.Cryptography;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Control = System.Windows.Controls.Control;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;

namespace RestaurantePro.Windows;

public partial class MainWindow : Window
{
    private sealed partial class CreateTablesDialogState
    {
        /// <summary>
        /// Rebuilds the hint text from the two boxes. Unparsable text falls back to 0 and shows the
        /// prompt. For start 5 and count 3 the last table is 5 + 3 - 1 = 7, so the text reads
        /// 000005 to 000007. The 000000 format pads each number to six digits.
        /// </summary>
        internal void UpdatePreview()
        {
            int start = MainWindow.ParseInt(this.startBox.Text, 0);
            int count = MainWindow.ParseInt(this.countBox.Text, 0);
            if (start <= 0 || count <= 0)
            {
                this.previewText.Text = "Digite numeros validos para ver quais mesas serao criadas.";
            }
            else
            {
                int last = start + count - 1;
                this.previewText.Text = $"Serao criadas as mesas {start:000000} ate {last:000000}. Mesas que ja existem serao mantidas.";
            }
        }

        /// <summary>
        /// Runs the preview on every edit of the start box, so the hint tracks each keystroke.
        /// </summary>
        internal void OnStartChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            this.UpdatePreview();
        }

        /// <summary>
        /// Same live preview for the count box.
        /// </summary>
        internal void OnCountChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            this.UpdatePreview();
        }

        /// <summary>
        /// Repeats the preview's validation before creating anything, because the button can be
        /// pressed while the boxes hold invalid text.
        /// </summary>
        internal void OnCreateClick(object sender, System.Windows.RoutedEventArgs e)
        {
            int start = MainWindow.ParseInt(this.startBox.Text, 0);
            int count = MainWindow.ParseInt(this.countBox.Text, 0);
            if (start <= 0 || count <= 0)
            {
                this.status.Text = "Informe inicio e quantidade maiores que zero.";
                return;
            }
            // Caps one call at 300 tables. A count of 301 is rejected here, before
            // CreateTablesRange runs.
            if (count > 300)
            {
                this.status.Text = "Crie no maximo 300 mesas por vez.";
                return;
            }
            // A negative index from CreateTablesRange is treated as "nothing new was created", and
            // the dialog stays open with that message.
            int index = this.owner.CreateTablesRange(start, count);
            if (index < 0)
            {
                this.status.Text = "Essas mesas ja existem.";
                return;
            }
            // The store is saved first. The board is then rebuilt, and only after that is the
            // returned index selected, so the selection targets the rebuilt board.
            this.owner.SaveStore();
            this.owner.RefreshBoardForMode();
            this.owner.SelectTable(index, toggleHighlight: false);
            this.owner.TableBox.Focus();
            this.owner.TableBox.SelectAll();
            this.owner.SetStatus($"{count} mesa(s) configuradas. Se alguma ja existia, foi mantida.");
            this.dialog.Close();
        }

        /// <summary>
        /// Fills the preview for the initial box values. It then puts the caret in the count box
        /// with its text selected, so typing replaces it.
        /// </summary>
        internal void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            this.UpdatePreview();
            this.countBox.Focus();
            this.countBox.SelectAll();
        }
    }

    /// <summary>
    /// Holds one payment dialog's controls and the open balance. The caller reads result after the
    /// dialog closes.
    /// </summary>
    private sealed class PaymentDialogState
    {
        public System.Windows.Controls.TextBox amountBox;

        /// <summary>
        /// Upper bound for an acceptable amount. Paying exactly the balance is allowed.
        /// </summary>
        public decimal balance;

        public System.Windows.Controls.TextBlock message;

        /// <summary>
        /// Stays null unless Confirm accepts the input. It is set together with DialogResult =
        /// true.
        /// </summary>
        public MainWindow.PaymentLine result;

        public System.Windows.Controls.TextBox payerBox;

        public MainWindow owner;

        public System.Windows.Controls.ListBox methods;

        public System.Windows.Window dialog;

        /// <summary>
        /// Validates and builds the payment line. Unparsable text parses to 0 and is rejected like
        /// any amount that is not positive. With a balance of 50,00, entering 60,00 is rejected and
        /// the text is reselected, while 50,00 is accepted. A blank payer becomes "Cliente N",
        /// where N is the owner's payment count plus one (two existing payments give "Cliente 3").
        /// No selected method means PIX.
        /// </summary>
        internal void Confirm()
        {
            decimal amount = MainWindow.ParseMoney(this.amountBox.Text, 0m);
            if (amount <= 0m || amount > this.balance)
            {
                this.message.Text = "Valor invalido para o saldo.";
                this.message.Foreground = MainWindow.RedText;
                this.amountBox.Focus();
                this.amountBox.SelectAll();
                return;
            }
            this.result = new MainWindow.PaymentLine
            {
                Payer = (string.IsNullOrWhiteSpace(this.payerBox.Text) ? $"Cliente {this.owner.Payments.Count + 1}" : this.payerBox.Text.Trim()),
                Method = (this.methods.SelectedItem?.ToString() ?? "PIX"),
                Amount = amount,
                When = DateTime.Now
            };
            this.dialog.DialogResult = true;
            this.dialog.Close();
        }

        internal void OnConfirmClick(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Confirm();
        }

        /// <summary>
        /// Enter behaves like the confirm button, and Escape closes with DialogResult false. Both
        /// mark the key handled so it goes no further.
        /// </summary>
        internal void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                this.Confirm();
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                this.dialog.DialogResult = false;
                this.dialog.Close();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Product picker: filters the owner's products as the user types and hands the chosen one back
    /// to the main window.
    /// </summary>
    private sealed class ProductSearchDialogState
    {
        public System.Windows.Controls.TextBox queryBox;

        public MainWindow owner;

        public System.Windows.Controls.ListBox list;

        public System.Windows.Window dialog;

        /// <summary>
        /// A blank query lists every product. Otherwise a product matches if the query appears,
        /// ignoring case, anywhere in its code, name or category. Results are sorted by category,
        /// then name. The first row is selected so that Enter picks it straight away.
        /// </summary>
        internal void RefreshList()
        {
            string query = this.queryBox.Text.Trim();
            List<MainWindow.ProductTile> items = (from product in this.owner.Products
                                                  where string.IsNullOrWhiteSpace(query) || product.Code.Contains(query, StringComparison.OrdinalIgnoreCase) || product.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || product.Category.Contains(query, StringComparison.OrdinalIgnoreCase)
                                                  orderby product.Category, product.Name
                                                  select product).ToList();
            this.list.ItemsSource = items;
            if (items.Count > 0)
            {
                this.list.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// With nothing selected, for example after a query that matched nothing, this does nothing
        /// and the dialog stays open. Otherwise the product goes to ApplyProductSelection and the
        /// dialog closes.
        /// </summary>
        internal void ChooseSelected()
        {
            if (this.list.SelectedItem is not MainWindow.ProductTile product)
            {
                return;
            }
            this.owner.ApplyProductSelection(product);
            this.dialog.Close();
        }

        internal void OnQueryChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            this.RefreshList();
        }

        internal void OnListDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.ChooseSelected();
        }

        /// <summary>
        /// Enter chooses the selected row, and Escape closes without choosing.
        /// </summary>
        internal void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                this.ChooseSelected();
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                this.dialog.Close();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Holds a query and tests products with the same rule the search lists use: a whitespace-only
    /// query matches every product, and any other query is a case-insensitive substring test on
    /// code, name and category.
    /// </summary>
    private sealed class ProductQueryFilter
    {
        public string query;

        internal bool Matches(MainWindow.ProductTile product)
        {
            return string.IsNullOrWhiteSpace(this.query) || product.Code.Contains(this.query, StringComparison.OrdinalIgnoreCase) || product.Name.Contains(this.query, StringComparison.OrdinalIgnoreCase) || product.Category.Contains(this.query, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Backs the product editor: a filtered list on one side and an edit form on the other. All
    /// saves go into the owner's Products collection.
    /// </summary>
    private sealed class ProductEditorState
    {
        public System.Windows.Controls.TextBox queryBox;

        public MainWindow owner;

        public System.Windows.Controls.ListBox productsList;

        public System.Windows.Controls.TextBlock countText;

        public System.Windows.Controls.TextBox costBox;

        public System.Windows.Controls.TextBox priceBox;

        public System.Windows.Controls.TextBlock marginText;

        public System.Windows.Controls.TextBox codeBox;

        public System.Windows.Controls.TextBox nameBox;

        public System.Windows.Controls.TextBox stockBox;

        public System.Windows.Controls.TextBox minBox;

        public System.Windows.Controls.ComboBox groupBox;

        public System.Windows.Controls.ComboBox sectorBox;

        public System.Windows.Controls.CheckBox pizzaBox;

        public System.Windows.Controls.CheckBox activeBox;

        public System.Windows.Controls.TextBlock formTitle;

        public System.Windows.Controls.TextBlock formSubtitle;

        public System.Windows.Controls.TextBlock statusText;

        /// <summary>
        /// Same matching rule as the search dialog, but sorted by name and then code. The count
        /// label uses the singular only for exactly one item. The passed product is reselected and
        /// scrolled into view when it survived the filter. If there is no such product and nothing
        /// is selected, the first row is selected.
        /// </summary>
        internal void RefreshList(MainWindow.ProductTile selected = null)
        {
            string query = this.queryBox.Text.Trim();
            List<MainWindow.ProductTile> items = (from product in this.owner.Products
                                                  where string.IsNullOrWhiteSpace(query) || product.Code.Contains(query, StringComparison.OrdinalIgnoreCase) || product.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || product.Category.Contains(query, StringComparison.OrdinalIgnoreCase)
                                                  orderby product.Name, product.Code
                                                  select product).ToList();
            this.productsList.ItemsSource = items;
            this.countText.Text = ((items.Count == 1) ? "1 produto cadastrado" : $"{items.Count:N0} produtos cadastrados");
            if (selected != null && items.Contains(selected))
            {
                this.productsList.SelectedItem = selected;
                this.productsList.ScrollIntoView(selected);
            }
            else if (items.Count > 0 && this.productsList.SelectedItem == null)
            {
                this.productsList.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Profit is price minus cost, and margin is profit as a percentage of the sale price. For
        /// a cost of 6,00 and a price of 10,00, profit is 4,00 and the margin is 40,00%. A price of
        /// zero gives a margin of 0 instead of dividing by zero. The text is red for a loss, grey
        /// for zero profit and green for a positive profit.
        /// </summary>
        internal void UpdateMargin()
        {
            decimal cost = MainWindow.ParseMoney(this.costBox.Text, 0m);
            decimal price = MainWindow.ParseMoney(this.priceBox.Text, 0m);
            decimal profit = price - cost;
            decimal margin = ((price > 0m) ? (profit / price * 100m) : 0m);
            this.marginText.Text = $"Lucro un.: {MainWindow.Money(profit)}  |  Margem: {margin:N2}%";
            this.marginText.Foreground = ((profit < 0m) ? MainWindow.RedText : ((profit == 0m) ? MainWindow.Solid("#667684") : MainWindow.GreenText));
        }

        /// <summary>
        /// Clears the list selection first, which raises OnProductSelected with no item; that
        /// handler ignores it, so the form is not refilled. It then proposes the owner's next code
        /// and resets the other fields to zero and default choices.
        /// </summary>
        internal void StartNewProduct()
        {
            this.productsList.SelectedIndex = -1;
            this.codeBox.Text = this.owner.NextProductCode();
            this.nameBox.Text = "";
            this.costBox.Text = "0,00";
            this.priceBox.Text = "0,00";
            this.stockBox.Text = "0";
            this.minBox.Text = "0";
            this.groupBox.SelectedIndex = ((this.groupBox.Items.Count > 0) ? 0 : (-1));
            this.sectorBox.SelectedIndex = 0;
            this.pizzaBox.IsChecked = false;
            this.activeBox.IsChecked = true;
            this.formTitle.Text = "Novo produto";
            this.formSubtitle.Text = "Informe compra, venda e estoque. A margem calcula sozinha.";
            this.statusText.Text = "";
            this.UpdateMargin();
            MainWindow.FocusAndSelect(this.nameBox);
            this.owner.SetStatus("Novo produto.");
        }

        /// <summary>
        /// Fills the form with Brazilian number formatting. The group and sector combos select the
        /// product's values only if those exact strings are among their items.
        /// </summary>
        internal void ShowProduct(MainWindow.ProductTile product)
        {
            this.codeBox.Text = product.Code;
            this.nameBox.Text = product.Name;
            this.costBox.Text = product.CostPrice.ToString("N2", MainWindow.Brazil);
            this.priceBox.Text = product.Price.ToString("N2", MainWindow.Brazil);
            this.stockBox.Text = product.StockQuantity.ToString("N0", MainWindow.Brazil);
            this.minBox.Text = product.MinimumStock.ToString("N0", MainWindow.Brazil);
            this.groupBox.SelectedItem = product.Category;
            this.sectorBox.SelectedItem = product.Sector;
            this.pizzaBox.IsChecked = product.IsPizza;
            this.activeBox.IsChecked = product.Active;
            this.formTitle.Text = product.Name;
            this.formSubtitle.Text = $"{product.Code}  |  {product.Category}  |  venda {product.PriceText}  |  {product.ProfitMarginText}";
            this.statusText.Text = "";
            this.UpdateMargin();
        }

        /// <summary>
        /// Only a real product refills the form, so clearing the selection leaves the form as it
        /// is.
        /// </summary>
        internal void OnProductSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (this.productsList.SelectedItem is MainWindow.ProductTile product)
            {
                this.ShowProduct(product);
            }
        }

        internal void OnQueryChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            this.RefreshList();
        }

        /// <summary>
        /// A blank code takes the owner's next code. Any other code is padded to six digits, so
        /// "42" becomes "000042" and finds the same product as "000042". Name and category are
        /// upper-cased, and a blank category becomes GERAL. Returns false at the first invalid
        /// field, after focusing it, and true once the product is stored.
        /// </summary>
        internal bool SaveProduct()
        {
            string code = (string.IsNullOrWhiteSpace(this.codeBox.Text) ? this.owner.NextProductCode() : this.codeBox.Text.Trim().PadLeft(6, '0'));
            string name = this.nameBox.Text.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(name))
            {
                this.statusText.Foreground = MainWindow.RedText;
                this.statusText.Text = "Informe o nome do produto.";
                MainWindow.FocusAndSelect(this.nameBox);
                return false;
            }
            string category = (this.groupBox.Text ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(category))
            {
                category = "GERAL";
            }
            // A fallback of -1 makes unparsable text fail the check below, while a typed 0 is
            // still accepted as a valid cost.
            decimal cost = MainWindow.ParseMoney(this.costBox.Text, decimal.MinusOne);
            if (cost < 0m)
            {
                this.statusText.Foreground = MainWindow.RedText;
                this.statusText.Text = "Informe um preco de compra valido.";
                MainWindow.FocusAndSelect(this.costBox);
                return false;
            }
            decimal price = MainWindow.ParseMoney(this.priceBox.Text, decimal.MinusOne);
            if (price < 0m)
            {
                this.statusText.Foreground = MainWindow.RedText;
                this.statusText.Text = "Informe um preco de venda valido.";
                MainWindow.FocusAndSelect(this.priceBox);
                return false;
            }
            // An unknown category is added to the owner's list, and the combo's items are rebuilt
            // from that list so it appears on the next save or new product.
            if (this.owner.Categories.All((CategoryTile item) => !string.Equals(item.Name, category, StringComparison.OrdinalIgnoreCase)))
            {
                this.owner.Categories.Add(new CategoryTile(category));
                this.groupBox.ItemsSource = (from item in this.owner.Categories
                                             select item.Name).ToList();
            }
            // Matching is by exact code. Changing the code of an existing product in the form
            // therefore saves a separate product and leaves the old one in place.
            ProductTile product = this.owner.Products.FirstOrDefault((ProductTile item) => item.Code == code);
            if (product == null)
            {
                product = new ProductTile();
                this.owner.Products.Add(product);
            }
            product.Code = code;
            product.Name = name;
            product.Category = category;
            product.CostPrice = cost;
            product.Price = price;
            // Stock and minimum parse as money values, with 0 for unparsable text, so fractional
            // quantities are kept.
            product.StockQuantity = MainWindow.ParseMoney(this.stockBox.Text, 0m);
            product.MinimumStock = MainWindow.ParseMoney(this.minBox.Text, 0m);
            product.Sector = (this.sectorBox.SelectedItem?.ToString() ?? "COZINHA");
            product.IsPizza = (this.pizzaBox.IsChecked == true);
            product.Active = (this.activeBox.IsChecked == true);
            // The tile is edited in place, so the main list is refreshed explicitly. The editor
            // list is then rebuilt with this product selected, the owner's filter is reapplied,
            // and the store is saved.
            this.owner.ProductsList.Items.Refresh();
            this.RefreshList(product);
            this.owner.FilterProducts();
            this.owner.SaveStore();
            this.statusText.Foreground = MainWindow.GreenText;
            this.statusText.Text = "Produto salvo: " + product.Name;
            this.formTitle.Text = product.Name;
            this.formSubtitle.Text = $"{product.Code}  |  {product.Category}  |  venda {product.PriceText}  |  {product.ProfitMarginText}";
            this.UpdateMargin();
            this.owner.SetStatus("Produto salvo: " + product.Code + " " + product.Name);
            return true;
        }

        internal void OnNewClick(object sender, System.Windows.RoutedEventArgs e)
        {
            this.StartNewProduct();
        }

        internal void OnSaveClick(object sender, System.Windows.RoutedEventArgs e)
        {
            this.SaveProduct();
        }

        /// <summary>
        /// Each of these helpers moves keyboard focus to one form field and selects its content.
        /// </summary>
        internal void FocusName()
        {
            MainWindow.FocusAndSelect(this.nameBox);
        }

        internal void FocusGroup()
        {
            MainWindow.FocusAndSelect(this.groupBox);
        }

        internal void FocusCost()
        {
            MainWindow.FocusAndSelect(this.costBox);
        }

        internal void FocusPrice()
        {
            MainWindow.FocusAndSelect(this.priceBox);
        }

        internal void FocusSector()
        {
            MainWindow.FocusAndSelect(this.sectorBox);
        }

        internal void FocusStock()
        {
            MainWindow.FocusAndSelect(this.stockBox);
        }

        internal void FocusMinimum()
        {
            MainWindow.FocusAndSelect(this.minBox);
        }

        /// <summary>
        /// Clears the form for a new product only when the save succeeded, so invalid input stays
        /// on screen for correction.
        /// </summary>
        internal void SaveAndStartNew()
        {
            if (this.SaveProduct())
            {
                this.StartNewProduct();
            }
        }

        internal void SaveOnly()
        {
            this.SaveProduct();
        }

        /// <summary>
        /// Cost and price edits recompute the margin line on every keystroke.
        /// </summary>
        internal void OnCostChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            this.UpdateMargin();
        }

        internal void OnPriceChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            this.UpdateMargin();
        }
    }

    /// <summary>
    /// Edits the owner's user accounts. A user is identified by their upper-cased name.
    /// </summary>
    private sealed class UsersDialogState
    {
        public System.Windows.Controls.TextBox nameBox;

        public System.Windows.Controls.TextBox pinBox;

        public System.Windows.Controls.ComboBox roleBox;

        public System.Windows.Controls.CheckBox masterBox;

        public System.Windows.Controls.CheckBox transferBox;

        public System.Windows.Controls.CheckBox cancelBox;

        public System.Windows.Controls.CheckBox discountBox;

        public System.Windows.Controls.CheckBox productsBox;

        public System.Windows.Controls.CheckBox reportsBox;

        public System.Windows.Controls.CheckBox cashBox;

        public System.Windows.Controls.ListBox usersList;

        public MainWindow owner;

        /// <summary>
        /// Copies one account into the form. The role combo shows the role only if that string is
        /// among its items.
        /// </summary>
        internal void ShowUser(MainWindow.UserAccount user)
        {
            this.nameBox.Text = user.Name;
            this.pinBox.Text = user.Pin;
            this.roleBox.SelectedItem = user.Role;
            this.masterBox.IsChecked = user.IsMaster;
            this.transferBox.IsChecked = user.CanTransfer;
            this.cancelBox.IsChecked = user.CanCancel;
            this.discountBox.IsChecked = user.CanDiscount;
            this.productsBox.IsChecked = user.CanManageProducts;
            this.reportsBox.IsChecked = user.CanReports;
            this.cashBox.IsChecked = user.CanCash;
        }

        internal void OnUserSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (this.usersList.SelectedItem is MainWindow.UserAccount user)
            {
                this.ShowUser(user);
            }
        }

        /// <summary>
        /// A blank name becomes OPERADOR, and a user with the same upper-cased name is overwritten
        /// instead of duplicated. A blank PIN gets a fixed default and no role selection gets
        /// CAIXA. Every permission is forced on for a master account: with master checked and
        /// reports unchecked, CanReports is still saved as true.
        /// </summary>
        internal void OnSaveClick(object sender, System.Windows.RoutedEventArgs e)
        {
            string name = (string.IsNullOrWhiteSpace(this.nameBox.Text) ? "OPERADOR" : this.nameBox.Text.Trim().ToUpperInvariant());
            UserAccount userAccount = this.owner.Users.FirstOrDefault((UserAccount item) => item.Name == name);
            if (userAccount == null)
            {
                userAccount = new UserAccount();
                this.owner.Users.Add(userAccount);
            }
            userAccount.Name = name;
            userAccount.Pin = (string.IsNullOrWhiteSpace(this.pinBox.Text) ? "0000" : this.pinBox.Text.Trim());
            userAccount.Role = (this.roleBox.SelectedItem?.ToString() ?? "CAIXA");
            userAccount.IsMaster = (this.masterBox.IsChecked == true);
            userAccount.CanTransfer = (this.transferBox.IsChecked == true || userAccount.IsMaster);
            userAccount.CanCancel = (this.cancelBox.IsChecked == true || userAccount.IsMaster);
            userAccount.CanDiscount = (this.discountBox.IsChecked == true || userAccount.IsMaster);
            userAccount.CanManageProducts = (this.productsBox.IsChecked == true || userAccount.IsMaster);
            userAccount.CanReports = (this.reportsBox.IsChecked == true || userAccount.IsMaster);
            userAccount.CanCash = (this.cashBox.IsChecked == true || userAccount.IsMaster);
            // The account is edited in place, so the list is refreshed before the store is saved.
            this.usersList.Items.Refresh();
            this.owner.SaveStore();
            this.owner.SetStatus("Usuario salvo: " + userAccount.Name);
        }
    }

    /// <summary>
    /// State of the new-delivery dialog. The choice buttons and the print card change the fields
    /// here, and OnCreateClick reads them to build the order.
    /// </summary>
    private sealed class DeliveryDialogState
    {
        /// <summary>
        /// Written by OrderTypeChoice. It becomes the start of the order's Detail text.
        /// </summary>
        public string orderType;

        public List<System.Windows.Controls.Button> typeButtons;

        public System.Windows.Controls.TextBox feeBox;

        /// <summary>
        /// Written by PrintSizeChoice. The value PEQUENO is passed to the printer call as the
        /// small-format flag.
        /// </summary>
        public string printSize;

        public List<System.Windows.Controls.Button> sizeButtons;

        public System.Windows.Controls.Border printCard;

        /// <summary>
        /// Toggled by clicking the print card. When set, OnCreateClick prints the order right after
        /// saving it.
        /// </summary>
        public bool autoPrint;

        public System.Windows.Controls.TextBlock printTitle;

        public System.Windows.Controls.TextBlock printHint;

        public System.Windows.Controls.TextBox cpfBox;

        public System.Windows.Controls.TextBox phoneBox;

        public System.Windows.Controls.TextBox nameBox;

        public System.Windows.Controls.TextBox addressBox;

        public System.Windows.Controls.TextBox districtBox;

        public System.Windows.Controls.TextBox notesBox;

        public MainWindow owner;

        public System.Windows.Controls.ComboBox driverBox;

        public System.Windows.Window dialog;

        /// <summary>
        /// Recolours and rewords the card so it shows the current autoPrint value.
        /// </summary>
        internal void UpdatePrintCard()
        {
            this.printCard.Background = (this.autoPrint ? MainWindow.Solid("#E8F7F4") : Brushes.White);
            this.printCard.BorderBrush = (this.autoPrint ? MainWindow.Solid("#0F766E") : MainWindow.Solid("#D8E2EC"));
            this.printTitle.Foreground = (this.autoPrint ? MainWindow.Solid("#0F766E") : MainWindow.Solid("#18222B"));
            this.printTitle.Text = (this.autoPrint ? "Imprimir automaticamente" : "Nao imprimir automaticamente");
            this.printHint.Text = (this.autoPrint ? "Ao criar, envia o pedido para a impressora padrao do Windows." : "Cria o pedido sem mandar para a impressora.");
        }

        internal void OnPrintCardClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.autoPrint = !this.autoPrint;
            this.UpdatePrintCard();
        }

        /// <summary>
        /// Notes are replaced only when the customer has some, so notes already typed survive
        /// picking a customer without notes.
        /// </summary>
        internal void FillCustomer(MainWindow.CustomerRecord customer)
        {
            this.cpfBox.Text = customer.Cpf;
            this.phoneBox.Text = customer.Phone;
            this.nameBox.Text = customer.Name;
            this.addressBox.Text = customer.Address;
            this.districtBox.Text = customer.District;
            if (!string.IsNullOrWhiteSpace(customer.Notes))
            {
                this.notesBox.Text = customer.Notes;
            }
        }

        /// <summary>
        /// A null result from the picker leaves the form unchanged.
        /// </summary>
        internal void OnPickCustomerClick(object sender, System.Windows.RoutedEventArgs e)
        {
            MainWindow.CustomerRecord customerRecord = this.owner.ShowCustomerPickerDialog();
            if (customerRecord != null)
            {
                this.FillCustomer(customerRecord);
                this.owner.SetStatus("Cliente incluido no delivery: " + customerRecord.Name);
            }
        }

        /// <summary>
        /// The order number is "D" plus the delivery count plus one, padded to five digits; with 41
        /// deliveries it is D00042. A blank name becomes CLIENTE BALCAO. Detail is the order type,
        /// followed by the district when one is given.
        /// </summary>
        internal void OnCreateClick(object sender, System.Windows.RoutedEventArgs e)
        {
            string number = $"D{this.owner.DeliveryTiles.Count + 1:00000}";
            decimal fee = MainWindow.ParseMoney(this.feeBox.Text, 0m);
            string cpf = this.cpfBox.Text.Trim();
            string district = this.districtBox.Text.Trim();
            TableTile order = new TableTile
            {
                Number = number,
                Kind = "DELIVERY",
                Status = "NOVO",
                CustomerName = (string.IsNullOrWhiteSpace(this.nameBox.Text) ? "CLIENTE BALCAO" : this.nameBox.Text.Trim().ToUpperInvariant()),
                CustomerCpf = cpf,
                Phone = this.phoneBox.Text.Trim(),
                Address = this.addressBox.Text.Trim(),
                District = district,
                Detail = (string.IsNullOrWhiteSpace(district) ? this.orderType : (this.orderType + " " + district)),
                Driver = (this.driverBox.SelectedItem?.ToString() ?? ""),
                Notes = this.notesBox.Text.Trim()
            };
            // A positive fee adds a single fee line and sets Total to that fee. A zero or
            // unparsable fee leaves the order with no lines.
            if (fee > 0m)
            {
                order.Lines.Add(new TicketLine
                {
                    Code = "000020",
                    Name = "TAXA ENTREGA",
                    Quantity = 1m,
                    UnitPrice = fee,
                    Sector = "BALCAO"
                });
                order.Total = fee;
            }
            this.owner.DeliveryTiles.Add(order);
            if (!string.IsNullOrWhiteSpace(order.CustomerName))
            {
                // Stores the order's contact fields through the owner's customer upsert, using the
                // order's CPF and name.
                this.owner.UpsertCustomerRecord(order.CustomerCpf, order.CustomerName, order.Phone, order.Address, order.District, order.Notes);
            }
            this.owner.SaveStore();
            // Switches the main view to Delivery before rebuilding it. The new order is then
            // selected as the last tile of the rebuilt board.
            this.owner.ModeList.SelectedItem = "Delivery";
            this.owner.RefreshBoardForMode();
            this.owner.SelectTable(this.owner.BoardTiles.Count - 1, toggleHighlight: false);
            if (this.autoPrint)
            {
                // Printing happens after the order is saved, so a failed print only changes the
                // status message and the order remains.
                bool printed = this.owner.TryPrintTextToDefaultPrinter(this.owner.BuildDeliveryPrintText(order, district, this.printSize), "Pedido " + order.Number, this.printSize == "PEQUENO", "", "");
                this.owner.SetStatus(printed ? ("Delivery criado e impresso: " + number) : ("Delivery criado: " + number + ". Impressora padrao indisponivel."));
            }
            else
            {
                this.owner.SetStatus("Delivery criado: " + number);
            }
            this.dialog.Close();
        }
    }

    /// <summary>
    /// One instance per order-type button, holding that button's type. The shared dialog state is
    /// updated on click.
    /// </summary>
    private sealed class OrderTypeChoice
    {
        public string type;

        public DeliveryDialogState dialogState;

        internal void OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            this.dialogState.orderType = this.type;
            MainWindow.HighlightChoiceButtons(this.dialogState.typeButtons, this.dialogState.orderType);
            // The fee is kept only for ENTREGA and reset to 0,00 for any other type. Switching
            // back to ENTREGA does not restore the earlier fee.
            this.dialogState.feeBox.Text = ((this.dialogState.orderType == "ENTREGA") ? this.dialogState.feeBox.Text : "0,00");
        }
    }

    /// <summary>
    /// One instance per print-size button. It records the size and highlights the matching button.
    /// </summary>
    private sealed class PrintSizeChoice
    {
        public string size;

        public DeliveryDialogState dialogState;

        internal void OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            this.dialogState.printSize = this.size;
            MainWindow.HighlightChoiceButtons(this.dialogState.sizeButtons, this.dialogState.printSize);
        }
    }

    private sealed partial class StockDialogState
    {
        /// <summary>
        /// Quantity and minimum boxes, filled from the selected product in Brazilian number format.
        /// </summary>
        public System.Windows.Controls.TextBox qtyBox;

        public System.Windows.Controls.TextBox minBox;

        public System.Windows.Controls.TextBlock selectedName;

        public System.Windows.Controls.TextBlock selectedMeta;

        public System.Windows.Controls.TextBlock selectedStatus;

        public System.Windows.Controls.TextBlock movementSummary;

        public System.Windows.Controls.TextBlock totalProductsValue;

        /// <summary>
        /// Product list held for the stock dialog.
        /// </summary>
        public List<MainWindow.ProductTile> sortedProducts;

        public System.Windows.Controls.TextBlock lowStockValue;

        public System.Windows.Controls.TextBlock totalUnitsValue;

        public System.Windows.Controls.TextBlock inventoryValue;

        public System.Windows.Controls.DataGrid table;

        public MainWindow owner;

        public System.Windows.Controls.TextBox movementBox;

        public System.Windows.Controls.TextBox reasonBox;

        /// <summary>
        /// Shows one product's stock figures and status. The status is red when the product is low
        /// on stock and teal otherwise. The latest movement is the one with the newest When; a
        /// product with no history shows a fixed message instead.
        /// </summary>
        internal void SyncFieldsFromProduct(MainWindow.ProductTile product)
        {
            this.qtyBox.Text = product.StockQuantity.ToString("N0", MainWindow.Brazil);
            this.minBox.Text = product.MinimumStock.ToString("N0", MainWindow.Brazil);
            this.selectedName.Text = product.Name;
            this.selectedMeta.Text = $"{product.Code}  |  {product.Category}  |  {product.PriceText}";
            this.selectedStatus.Text = product.StockStatusText;
            this.selectedStatus.Foreground = MainWindow.Solid(product.IsLowStock ? "#A11D1D" : "#0F766E");
            StockMovement stockMovement = (from item in product.StockHistory
                                           orderby item.When descending
                                           select item).FirstOrDefault();
            this.movementSummary.Text = ((stockMovement == null) ? "Sem movimento registrado." : ("Ultimo: " + stockMovement.Display));
        }
    }
}
