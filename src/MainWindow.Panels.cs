/*
 * Backs several dialogs of the main window with small helper classes: stock editing, cash drawer
 * entries and withdrawals, cash confirmation with operator login, moving an order between tables,
 * customer editing and search, and the staff list. Each class holds the dialog's controls and a
 * reference to the owning window, which its properties require to be assigned before any handler
 * runs. Event handlers forward to a few core methods that check the input, change the owner's data
 * in place, refresh the affected views and then persist through SaveStore and report through
 * SetStatus. Key handlers chain focus from field to field so each dialog can be completed with
 * Enter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls.Ribbon;
using System.Windows.Xps.Packaging;
using Microsoft.Win32;
using QRCoder;

namespace RestaurantePro.Windows;

public partial class MainWindow : Window
{
    private sealed partial class StockDialogState
    {
        /// <summary>
        /// Recomputes all four summary figures from sortedProducts on each call, using Brazilian
        /// number formatting; for example, quantities 3 and 2 at prices 10 and 5 give 5 units and
        /// an inventory value of 3*10 + 2*5 = 40.
        /// </summary>
        public void RefreshStockSummary()
        {
            totalProductsValue.Text = sortedProducts.Count.ToString("N0", Brazil);
            lowStockValue.Text = sortedProducts.Count(product => product.IsLowStock).ToString("N0", Brazil);
            totalUnitsValue.Text = sortedProducts.Sum(product => product.StockQuantity).ToString("N0", Brazil);
            inventoryValue.Text = Money(sortedProducts.Sum(product => product.StockQuantity * product.Price));
        }

        /// <summary>
        /// Selecting a row copies that product into the edit fields; a cleared selection leaves the
        /// fields as they were.
        /// </summary>
        public void Table_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (table.SelectedItem is ProductTile product)
            {
                SyncFieldsFromProduct(product);
            }
        }

        /// <summary>
        /// Runs after a product was changed in place: the grid is re-read so the row shows the new
        /// values, the fields and summary are refreshed, and only then is the store saved.
        /// </summary>
        private void RefreshInventoryViews(ProductTile product)
        {
            table.Items.Refresh();
            SyncFieldsFromProduct(product);
            RefreshStockSummary();
            owner.SaveStore();
        }

        /// <summary>
        /// The multiplier sets the direction (1 adds, -1 removes) and type labels the history
        /// entry; nothing happens without a selected product.
        /// </summary>
        public void ApplyStockMovement(decimal multiplier, string type)
        {
            if (table.SelectedItem is not ProductTile product)
            {
                return;
            }

            // Unparsable text falls back to 0, so it is rejected by the same check as a zero or
            // negative quantity.
            var amount = ParseMoney(movementBox.Text, 0m);
            if (amount <= 0)
            {
                owner.SetStatus("Informe uma quantidade maior que zero.");
                movementBox.Focus();
                movementBox.SelectAll();
                return;
            }

            // An exit larger than the balance is refused here; for example, a balance of 10 with
            // an exit of 12 stops with a message instead of clamping.
            if (multiplier < 0 && amount > product.StockQuantity)
            {
                owner.SetStatus($"Saida maior que o saldo de {product.Name}.");
                movementBox.Focus();
                movementBox.SelectAll();
                return;
            }

            // With balance 10, amount 3 and multiplier -1, the signed amount is -3 and the new
            // balance 7; the history keeps the signed value.
            var signedAmount = amount * multiplier;
            product.StockQuantity = Math.Max(0, product.StockQuantity + signedAmount);
            // The minimum stock from its box is saved along with the movement, keeping the current
            // minimum if the text cannot be parsed.
            product.MinimumStock = ParseMoney(minBox.Text, product.MinimumStock);
            product.StockHistory.Add(new StockMovement
            {
                ProductCode = product.Code,
                Type = type,
                Quantity = signedAmount,
                Reason = string.IsNullOrWhiteSpace(reasonBox.Text) ? type : reasonBox.Text.Trim(),
                When = DateTime.Now
            });
            RefreshInventoryViews(product);
            owner.SetStatus($"{type}: {product.Name} {amount:N0}. Saldo {product.StockQuantity:N0}");
        }

        public void SaveStock_OnClick(object sender, RoutedEventArgs e)
        {
            if (table.SelectedItem is ProductTile product)
            {
                // Sets the balance to the typed absolute value rather than adding to it;
                // unparsable text keeps the current balance.
                product.StockQuantity = ParseMoney(qtyBox.Text, product.StockQuantity);
                product.MinimumStock = ParseMoney(minBox.Text, product.MinimumStock);
                // The adjustment is logged with quantity 0, so the history marks that a manual
                // change happened but not how large it was.
                product.StockHistory.Add(new StockMovement
                {
                    ProductCode = product.Code,
                    Type = "AJUSTE",
                    Quantity = 0,
                    Reason = "Ajuste manual de saldo/minimo",
                    When = DateTime.Now
                });
                RefreshInventoryViews(product);
                owner.SetStatus($"Estoque atualizado: {product.Name} {product.StockQuantity:N0}");
            }
        }

        public void StockIn_OnClick(object sender, RoutedEventArgs e)
        {
            ApplyStockMovement(1, "ENTRADA");
        }

        public void StockOut_OnClick(object sender, RoutedEventArgs e)
        {
            ApplyStockMovement(-1, "SAIDA");
        }

        /// <summary>
        /// Enter in the quantity box always records an entry (ENTRADA); exits need the explicit
        /// button.
        /// </summary>
        public void MovementBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ApplyStockMovement(1, "ENTRADA");
                e.Handled = true;
            }
        }

        /// <summary>
        /// Enter in the reason box also records an entry, never an exit.
        /// </summary>
        public void ReasonBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ApplyStockMovement(1, "ENTRADA");
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Records manual cash drawer movements and opens or closes the register through the owner.
    /// </summary>
    private sealed class CashCountPanel
    {
        public MainWindow Owner { get; set; } = null!;
        public TextBox AmountBox { get; set; } = null!;
        public TextBox ReasonBox { get; set; } = null!;
        public TextBlock TotalText { get; set; } = null!;
        public Button CloseButton { get; set; } = null!;
        public ListBox List { get; set; } = null!;

        /// <summary>
        /// Movements are refused while the register is closed; a zero, negative or unparsable
        /// amount returns silently with no status message.
        /// </summary>
        public void RecordCashMovement(decimal multiplier, string type)
        {
            if (!Owner.IsCashOpen())
            {
                Owner.SetStatus("Caixa fechado. Pressione F10 para abrir antes de movimentar.");
                return;
            }

            var amount = ParseMoney(AmountBox.Text, 0m);
            if (amount <= 0)
            {
                return;
            }

            // With a running total of 100 and a withdrawal of 30, the signed amount is -30 and the
            // total becomes 70; the movement stores -30 while the status line shows the unsigned
            // 30.
            var signedAmount = amount * multiplier;
            Owner._cashTotal += signedAmount;
            Owner.CashMovements.Add(new CashMovement
            {
                Type = type,
                Amount = signedAmount,
                Reason = ReasonBox.Text.Trim(),
                User = Owner._currentUser,
                When = DateTime.Now
            });
            TotalText.Text = Money(Owner._cashTotal);
            // The owner's totals are refreshed before saving so the main window matches the new
            // cash total.
            Owner.RefreshTotals();
            Owner.SaveStore();
            Owner.SetStatus($"{CashMovementLabel(type)}: {Money(amount)}");
        }

        public void Entry_OnClick(object sender, RoutedEventArgs e)
        {
            RecordCashMovement(1, "ENTRADA");
        }

        public void Withdraw_OnClick(object sender, RoutedEventArgs e)
        {
            RecordCashMovement(-1, "RETIRADA");
        }

        /// <summary>
        /// When ToggleCashRegister returns false nothing is updated; otherwise the total, the
        /// button caption for the new state and the movement list are refreshed.
        /// </summary>
        public void CloseCash_OnClick(object sender, RoutedEventArgs e)
        {
            if (!Owner.ToggleCashRegister())
            {
                return;
            }

            TotalText.Text = Money(Owner._cashTotal);
            CloseButton.Content = Owner.IsCashOpen() ? "F10 Fechar caixa" : "F10 Abrir caixa";
            List.Items.Refresh();
        }
    }

    /// <summary>
    /// Checks an operator with cash permission and reads a cash amount; Result stays null unless
    /// both succeed, so the caller can tell a confirmation from a closed dialog.
    /// </summary>
    private sealed class CashConfirmPanel
    {
        public MainWindow Owner { get; set; } = null!;
        public TextBox OperatorBox { get; set; } = null!;
        public PasswordBox PasswordBox { get; set; } = null!;
        public TextBlock Error { get; set; } = null!;
        public TextBox AmountBox { get; set; } = null!;
        public decimal? Result { get; set; }
        public Window Dialog { get; set; } = null!;

        public void TryConfirm()
        {
            // A failed login clears the password and focuses the operator box when it is blank,
            // otherwise the password box, so the user retypes only what is missing.
            var user = Owner.FindAuthenticatedUser(OperatorBox.Text, PasswordBox.Password, IsCashUser);
            if (user is null)
            {
                Error.Text = "Operador de caixa, senha ou permissao invalidos.";
                PasswordBox.Clear();
                if (string.IsNullOrWhiteSpace(OperatorBox.Text))
                {
                    OperatorBox.Focus();
                    OperatorBox.SelectAll();
                }
                else
                {
                    PasswordBox.Focus();
                }
                return;
            }

            // The fallback of -1 makes unparsable text fail the check below, while an amount of 0
            // is accepted.
            var amount = ParseMoney(AmountBox.Text, -1);
            if (amount < 0)
            {
                Error.Text = "Informe um valor valido para o dinheiro vivo.";
                AmountBox.Focus();
                AmountBox.SelectAll();
                return;
            }

            // The operator becomes the owner's current user only after both checks pass, just
            // before the dialog closes.
            Owner._currentUser = user.Name;
            Result = amount;
            Dialog.Close();
        }

        public void Confirm_OnClick(object sender, RoutedEventArgs e)
        {
            TryConfirm();
        }

        /// <summary>
        /// Enter moves focus operator, then password, then amount, where it confirms.
        /// </summary>
        public void OperatorBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                PasswordBox.Focus();
                e.Handled = true;
            }
        }

        public void PasswordBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                AmountBox.Focus();
                AmountBox.SelectAll();
                e.Handled = true;
            }
        }

        public void AmountBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                TryConfirm();
                e.Handled = true;
            }
        }

        public void Dialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            OperatorBox.Focus();
            OperatorBox.SelectAll();
        }
    }

    /// <summary>
    /// Lets the user pick a source order and a destination table, shows details of both and hands
    /// the pair to the owner's TransferFullCommand.
    /// </summary>
    private sealed class TableTransferPanel
    {
        public TableTile Current { get; set; } = null!;
        public StackPanel SourceDetails { get; set; } = null!;
        public ListBox SourceList { get; set; } = null!;
        public ListBox DestinationList { get; set; } = null!;
        public TextBlock SelectedDestination { get; set; } = null!;
        public List<TableTile> TransferBoards { get; set; } = null!;
        public MainWindow Owner { get; set; } = null!;
        public Window Dialog { get; set; } = null!;
        public Button TransferButton { get; set; } = null!;

        /// <summary>
        /// Compares by reference, so only the very object held in Current matches.
        /// </summary>
        public bool BoardIsCurrent(TableTile board)
        {
            return board == Current;
        }

        /// <summary>
        /// Rebuilds the detail panel from scratch on each call; with no source selected it shows
        /// only a prompt.
        /// </summary>
        public void RefreshSourceDetails()
        {
            SourceDetails.Children.Clear();
            if (SourceList.SelectedItem is not TableTile source)
            {
                SourceDetails.Children.Add(new TextBlock
                {
                    Text = "Selecione a comanda de origem.",
                    Foreground = Solid("#667684")
                });
                return;
            }

            SourceDetails.Children.Add(new TextBlock
            {
                Text = $"{BoardKindLabel(source)} {source.Number}",
                Foreground = Solid("#18222B"),
                FontSize = 24,
                FontWeight = FontWeights.Bold
            });
            SourceDetails.Children.Add(new TextBlock
            {
                Text = $"{source.Status}  |  origem selecionada",
                Foreground = Solid("#0F766E"),
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 4, 0, 0)
            });
            if (!string.IsNullOrWhiteSpace(source.CustomerName))
            {
                SourceDetails.Children.Add(new TextBlock
                {
                    Text = $"Cliente: {source.CustomerName}",
                    Foreground = Solid("#667684"),
                    Margin = new Thickness(0, 4, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            // Three tiles show the line count, the sum of payments and the sum of line totals of
            // the source order.
            var totalLabels = new UniformGrid { Columns = 3, Margin = new Thickness(0, 12, -8, 0) };
            totalLabels.Children.Add(DetailTotalTile(
                "Itens",
                source.Lines.Count.ToString("N0", Brazil),
                "#245B91"));
            totalLabels.Children.Add(DetailTotalTile(
                "Pagamentos",
                Money(source.Payments.Sum(payment => payment.Amount)),
                "#99620D"));
            totalLabels.Children.Add(DetailTotalTile(
                "Total",
                Money(source.Lines.Sum(line => line.Total)),
                "#0F766E"));
            SourceDetails.Children.Add(totalLabels);

            var lines = new StackPanel();
            foreach (var line in source.Lines)
            {
                lines.Children.Add(BuildTransferLineRow(line));
            }

            // The line list scrolls inside a fixed 128-unit height so a long order does not
            // stretch the dialog.
            SourceDetails.Children.Add(new ScrollViewer
            {
                Content = lines,
                Height = 128,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 10, 0, 0)
            });
        }

        public void RefreshSelectedDestination()
        {
            if (DestinationList.SelectedItem is not TableTile target)
            {
                SelectedDestination.Text = "Selecione uma mesa/ficha destino.";
                return;
            }

            // A destination with any line or payment is shown as occupied and will be merged; an
            // empty one takes the whole order.
            var destinationType = target.Lines.Count > 0 || target.Payments.Count > 0
                ? "Destino ocupado: as comandas serao juntadas."
                : "Destino livre: a comanda sera movida inteira.";
            SelectedDestination.Text =
                $"{BoardKindLabel(target)} {target.Number} - {target.Status} - {Money(target.Total)}\n{destinationType}";
        }

        public void RefreshAvailableDestinations()
        {
            var source = SourceList.SelectedItem as TableTile;
            if (source is null)
            {
                DestinationList.ItemsSource = null;
                SelectedDestination.Text = "Selecione uma origem antes do destino.";
                return;
            }

            // Candidates exclude the source itself, tables with received payments and those whose
            // status is FINALIZADO, ENTREGUE or CANCELADO.
            var targets = TransferBoards
                .Where(table => table != source &&
                                !HasReceivedPayment(table) &&
                                table.Status is not "FINALIZADO" and not "ENTREGUE" and not "CANCELADO")
                .ToList();

            DestinationList.ItemsSource = targets;
            // The first candidate is preselected; with none the selection is cleared and a message
            // explains why.
            DestinationList.SelectedIndex = targets.Count > 0 ? 0 : -1;
            if (targets.Count == 0)
            {
                SelectedDestination.Text = "Nenhum destino disponivel para esta transferencia.";
                return;
            }

            RefreshSelectedDestination();
        }

        /// <summary>
        /// Rebuilds the source details first, then the destination list, because the candidates
        /// depend on the chosen source.
        /// </summary>
        public void SourceList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshSourceDetails();
            RefreshAvailableDestinations();
        }

        public void DestinationList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshSelectedDestination();
        }

        /// <summary>
        /// Both selections are checked again here, since Enter can reach this handler with either
        /// list empty.
        /// </summary>
        public void TransferButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (SourceList.SelectedItem is not TableTile source ||
                DestinationList.SelectedItem is not TableTile target)
            {
                Owner.SetStatus("Selecione origem e destino para transferir.");
                return;
            }

            Owner.TransferFullCommand(source, target);
            Dialog.Close();
        }

        /// <summary>
        /// Enter anywhere in the dialog raises the transfer button's Click, going through the same
        /// checks as a mouse click.
        /// </summary>
        public void Dialog_OnKeyDown(object sender, KeyEventArgs args)
        {
            if (args.Key != Key.Enter)
            {
                return;
            }

            TransferButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            args.Handled = true;
        }

        /// <summary>
        /// Enter in the source list only moves focus to the destinations; marking it handled keeps
        /// the dialog's Enter handler from starting a transfer.
        /// </summary>
        public void SourceList_OnPreviewKeyDown(object sender, KeyEventArgs args)
        {
            if (args.Key != Key.Enter)
            {
                return;
            }

            DestinationList.Focus();
            args.Handled = true;
        }

        public void Dialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            SourceList.Focus();
        }
    }

    /// <summary>
    /// Shows a customer in editable fields and saves the form back through the owner.
    /// </summary>
    private sealed class CustomerEditorPanel
    {
        public TextBox CpfBox { get; set; } = null!;
        public TextBox NameBox { get; set; } = null!;
        public TextBox PhoneBox { get; set; } = null!;
        public TextBox AddressBox { get; set; } = null!;
        public TextBox DistrictBox { get; set; } = null!;
        public TextBox NotesBox { get; set; } = null!;
        public ListBox CustomersList { get; set; } = null!;
        public MainWindow Owner { get; set; } = null!;

        public void LoadCustomer(CustomerRecord customer)
        {
            CpfBox.Text = customer.Cpf;
            NameBox.Text = customer.Name;
            PhoneBox.Text = customer.Phone;
            AddressBox.Text = customer.Address;
            DistrictBox.Text = customer.District;
            NotesBox.Text = customer.Notes;
        }

        public void CustomersList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CustomersList.SelectedItem is CustomerRecord customer)
            {
                LoadCustomer(customer);
            }
        }

        /// <summary>
        /// Clears every field and the list selection so the form starts empty, with focus on the
        /// name.
        /// </summary>
        public void NewCustomer_OnClick(object sender, RoutedEventArgs e)
        {
            CpfBox.Text = "";
            NameBox.Text = "";
            PhoneBox.Text = "";
            AddressBox.Text = "";
            DistrictBox.Text = "";
            NotesBox.Text = "";
            CustomersList.SelectedItem = null;
            NameBox.Focus();
        }

        public void SaveCustomer_OnClick(object sender, RoutedEventArgs e)
        {
            // A blank name is saved as "CLIENTE"; otherwise it is trimmed and upper-cased, so "
            // cliente novo " becomes "CLIENTE NOVO".
            var savedName = string.IsNullOrWhiteSpace(NameBox.Text) ? "CLIENTE" : NameBox.Text.Trim().ToUpperInvariant();
            // UpsertCustomerRecord returns the stored record, which is reselected after the list
            // refresh so the form stays on it.
            var saved = Owner.UpsertCustomerRecord(CpfBox.Text.Trim(), savedName, PhoneBox.Text.Trim(),
                AddressBox.Text.Trim(), DistrictBox.Text.Trim(), NotesBox.Text.Trim());
            CustomersList.Items.Refresh();
            CustomersList.SelectedItem = saved;
            Owner.SaveStore();
            Owner.SetStatus($"Cliente salvo: {saved.Name}");
        }
    }

    /// <summary>
    /// Filters customers as the query changes and closes with the chosen one in SelectedCustomer,
    /// which stays null if the dialog closes without a choice.
    /// </summary>
    private sealed class CustomerSearchPanel
    {
        public TextBox QueryBox { get; set; } = null!;
        public MainWindow Owner { get; set; } = null!;
        public ListBox List { get; set; } = null!;
        public CustomerRecord? SelectedCustomer { get; set; }
        public Window Dialog { get; set; } = null!;

        public void Refresh()
        {
            // An empty query lists every customer; otherwise a customer matches when name, phone,
            // CPF, address or district contains the text, ignoring case (notes are not searched),
            // sorted by name.
            var query = QueryBox.Text.Trim();
            var results = Owner.Customers
                .Where(customer => string.IsNullOrWhiteSpace(query) ||
                                   customer.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                                   customer.Phone.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                                   customer.Cpf.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                                   customer.Address.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                                   customer.District.Contains(query, StringComparison.OrdinalIgnoreCase))
                .OrderBy(customer => customer.Name)
                .ToList();
            List.ItemsSource = results;
            // The first match is preselected so Enter picks it at once; with no match nothing is
            // selected.
            if (results.Count > 0)
            {
                List.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Does nothing without a selected customer, so Enter on an empty list keeps the dialog
        /// open.
        /// </summary>
        public void ChooseCustomer()
        {
            if (List.SelectedItem is not CustomerRecord customer)
            {
                return;
            }

            SelectedCustomer = customer;
            Dialog.Close();
        }

        public void Select_OnClick(object sender, RoutedEventArgs e)
        {
            ChooseCustomer();
        }

        public void QueryBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            Refresh();
        }

        public void List_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ChooseCustomer();
        }

        /// <summary>
        /// Enter chooses the selected customer; Escape closes with no choice.
        /// </summary>
        public void List_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ChooseCustomer();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Dialog.Close();
                e.Handled = true;
            }
        }
    }

    private sealed partial class StaffManagerPanel
    {
        public MainWindow Owner { get; set; } = null!;
        public ListBox StaffList { get; set; } = null!;
        public TextBox NameBox { get; set; } = null!;
        public TextBox NumberBox { get; set; } = null!;
        public PasswordBox PasswordBox { get; set; } = null!;
        public ComboBox RoleBox { get; set; } = null!;
        public TextBlock Status { get; set; } = null!;

        /// <summary>
        /// Shows users with role GARCOM, CAIXA or GERENTE, plus any other user that is neither
        /// flagged as master nor has a MASTER role in any casing, sorted by role, then name.
        /// </summary>
        public List<UserAccount> VisibleStaffUsers()
        {
            return Owner.Users
                .Where(user => user.Role is "GARCOM" or "CAIXA" or "GERENTE" ||
                               (!user.IsMaster && !string.Equals(user.Role, "MASTER", StringComparison.OrdinalIgnoreCase)))
                .OrderBy(user => user.Role)
                .ThenBy(user => user.Name)
                .ToList();
        }

        /// <summary>
        /// Reselects the given user if still listed; otherwise selects the first entry only when
        /// nothing is selected yet.
        /// </summary>
        public void RefreshStaffList(UserAccount? selected = null)
        {
            var visible = VisibleStaffUsers();
            StaffList.ItemsSource = visible;
            if (selected is not null && visible.Contains(selected))
            {
                StaffList.SelectedItem = selected;
            }
            else if (visible.Count > 0 && StaffList.SelectedIndex < 0)
            {
                StaffList.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Clears the selection first so the form no longer mirrors a listed user, then fills in
        /// the next free staff number.
        /// </summary>
        public void PrepareNewStaffUser()
        {
            StaffList.SelectedIndex = -1;
            NameBox.Text = "";
            NumberBox.Text = Owner.GetNextStaffNumber().ToString(Brazil);
            PasswordBox.Clear();
            RoleBox.SelectedIndex = 0;
            NameBox.Focus();
        }

        /// <summary>
        /// The stored PIN is loaded into the password box, and any role other than CAIXA or GERENTE
        /// is shown as GARCOM.
        /// </summary>
        public void LoadStaffUser(UserAccount user)
        {
            NameBox.Text = user.Name;
            NumberBox.Text = StaffNumber(user);
            PasswordBox.Password = user.Pin;
            RoleBox.SelectedItem = user.Role is "CAIXA" or "GERENTE" ? user.Role : "GARCOM";
        }

        public void StaffList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (StaffList.SelectedItem is UserAccount user)
            {
                LoadStaffUser(user);
            }
        }

        public void New_OnClick(object sender, RoutedEventArgs e)
        {
            PrepareNewStaffUser();
        }
    }
}
