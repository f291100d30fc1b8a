/*
 * Builds the window's modal dialogs in code. Each Show method puts its controls and the owning
 * window on one state or panel object, so that object's handlers can reach both. Where a selection
 * is set after wiring, as in the stock and transfer dialogs, the selection handlers run for it.
 * OnEnter moves Enter from field to field, and dialog-level PreviewKeyDown or KeyDown handlers
 * catch shortcut keys. The payment dialog's result is applied here after ShowDialog returns true,
 * and StaffManagerPanel's save adds or updates a staff account and writes the store.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace RestaurantePro.Windows;

// The dialogs, built in code: each creates its state object with every field set, hooks its
// handlers, runs its opening step and is shown from a button of the main window.
public partial class MainWindow
{
    /// <summary>
    /// Reuses Stack for the children, then turns it horizontal and sets its margin to zero.
    /// </summary>
    private static StackPanel Row(params UIElement[] children)
    {
        var row = Stack(children);
        row.Orientation = Orientation.Horizontal;
        row.Margin = new Thickness(0);
        return row;
    }

    /// <summary>
    /// PreviewKeyDown tunnels, so Enter runs the action and is marked handled before the control
    /// itself sees the key; other keys reach the control as usual. Each call adds another handler.
    /// </summary>
    private static void OnEnter(UIElement control, Action action)
    {
        control.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                action();
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// The suggested first number is the highest numeric table number plus one, shown unpadded:
    /// tables 000001 to 000012 give "13", and no tables give "1". It is set in the initializer,
    /// before OnStartChanged is hooked, so that handler does not run for it.
    /// </summary>
    private void ShowCreateTablesDialog()
    {
        ModeList.SelectedItem = "Mesas";
        var dialog = NewDialog("Criar mesas");
        var state = new CreateTablesDialogState
        {
            startBox = new TextBox { Text = (Tables.Select(table => ParseInt(table.Number, 0)).DefaultIfEmpty(0).Max() + 1).ToString() },
            countBox = new TextBox(),
            previewText = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 360 },
            status = new TextBlock { Foreground = RedText },
            owner = this,
            dialog = dialog
        };
        state.startBox.TextChanged += state.OnStartChanged;
        state.countBox.TextChanged += state.OnCountChanged;
        dialog.Loaded += state.OnLoaded;
        dialog.Content = Stack(Labeled("Primeira mesa", state.startBox), Labeled("Quantidade", state.countBox),
            state.previewText, state.status, ActionButton("Criar mesas", state.OnCreateClick));
        dialog.ShowDialog();
    }

    /// <summary>
    /// RefreshList runs once before showing, so the list has items before any typing. Focus moves
    /// to the query box on Loaded, once the box is part of a shown window.
    /// </summary>
    private void ShowProductSearchDialog()
    {
        var dialog = NewDialog("Buscar produto");
        var state = new ProductSearchDialogState
        {
            queryBox = new TextBox(),
            owner = this,
            list = new ListBox { Height = 360 },
            dialog = dialog
        };
        state.queryBox.TextChanged += state.OnQueryChanged;
        state.list.MouseDoubleClick += state.OnListDoubleClick;
        // Hooked on the dialog's PreviewKeyDown, so state.OnKeyDown sees keys before the query box
        // or list does.
        dialog.PreviewKeyDown += state.OnKeyDown;
        dialog.Content = Stack(Labeled("Codigo, nome ou grupo (Enter lanca, Esc fecha)", state.queryBox), state.list);
        state.RefreshList();
        dialog.Loaded += (_, _) => state.queryBox.Focus();
        dialog.ShowDialog();
    }

    /// <summary>
    /// Enter walks code, name, group, cost, price, sector, stock and minimum, and on the minimum
    /// field it calls SaveAndStartNew; F2 anywhere calls SaveOnly. The group choices are a copy of
    /// the category names taken at open, and because the box is editable it also accepts a name not
    /// in that copy. With no products, StartNewProduct runs before the dialog shows.
    /// </summary>
    private void ShowProductEditorDialog()
    {
        var dialog = NewDialog("Produtos");
        var state = new ProductEditorState
        {
            queryBox = new TextBox(),
            owner = this,
            productsList = new ListBox { Height = 440, Width = 340 },
            countText = new TextBlock(),
            costBox = new TextBox(),
            priceBox = new TextBox(),
            marginText = new TextBlock(),
            codeBox = new TextBox(),
            nameBox = new TextBox(),
            stockBox = new TextBox(),
            minBox = new TextBox(),
            groupBox = new ComboBox { IsEditable = true, ItemsSource = Categories.Select(item => item.Name).ToList() },
            sectorBox = new ComboBox { ItemsSource = new[] { "COZINHA", "BAR", "BALCAO" } },
            pizzaBox = new CheckBox { Content = "Pizza" },
            activeBox = new CheckBox { Content = "Ativo" },
            formTitle = new TextBlock { FontSize = 20, FontWeight = FontWeights.Bold },
            formSubtitle = new TextBlock(),
            statusText = new TextBlock()
        };
        state.queryBox.TextChanged += state.OnQueryChanged;
        state.productsList.SelectionChanged += state.OnProductSelected;
        state.costBox.TextChanged += state.OnCostChanged;
        state.priceBox.TextChanged += state.OnPriceChanged;
        OnEnter(state.codeBox, state.FocusName);
        OnEnter(state.nameBox, state.FocusGroup);
        OnEnter(state.groupBox, state.FocusCost);
        OnEnter(state.costBox, state.FocusPrice);
        OnEnter(state.priceBox, state.FocusSector);
        OnEnter(state.sectorBox, state.FocusStock);
        OnEnter(state.stockBox, state.FocusMinimum);
        OnEnter(state.minBox, state.SaveAndStartNew);
        // A dialog-level PreviewKeyDown lets F2 work from any field, before the focused control
        // handles the key.
        dialog.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F2)
            {
                state.SaveOnly();
                e.Handled = true;
            }
        };
        var form = Stack(state.formTitle, state.formSubtitle, Labeled("Codigo", state.codeBox), Labeled("Nome", state.nameBox),
            Labeled("Grupo", state.groupBox), Labeled("Preco de compra", state.costBox), Labeled("Preco de venda", state.priceBox),
            state.marginText, Labeled("Setor", state.sectorBox), Labeled("Estoque", state.stockBox), Labeled("Estoque minimo", state.minBox),
            Row(state.pizzaBox, state.activeBox), state.statusText,
            Row(ActionButton("Novo", state.OnNewClick), ActionButton("Salvar (F2)", state.OnSaveClick)));
        form.Width = 380;
        dialog.Content = Row(Stack(Labeled("Buscar", state.queryBox), state.productsList, state.countText), form);
        state.RefreshList();
        if (Products.Count == 0)
        {
            state.StartNewProduct();
        }

        dialog.ShowDialog();
    }

    /// <summary>
    /// The grid is bound to a name-sorted copy of Products, so products added elsewhere while it is
    /// open are not listed. Columns bind by property name, and WPF reports a bad path only in debug
    /// output, so renaming those ProductTile properties leaves the cells empty.
    /// </summary>
    private void ShowStockDialog()
    {
        var dialog = NewDialog("Estoque");
        var sortedProducts = Products.OrderBy(product => product.Name).ToList();
        var state = new StockDialogState
        {
            qtyBox = new TextBox(),
            minBox = new TextBox(),
            selectedName = new TextBlock { FontSize = 20, FontWeight = FontWeights.Bold },
            selectedMeta = new TextBlock(),
            selectedStatus = new TextBlock { FontWeight = FontWeights.Bold },
            movementSummary = new TextBlock { TextWrapping = TextWrapping.Wrap },
            totalProductsValue = new TextBlock(),
            sortedProducts = sortedProducts,
            lowStockValue = new TextBlock(),
            totalUnitsValue = new TextBlock(),
            inventoryValue = new TextBlock(),
            table = new DataGrid { ItemsSource = sortedProducts, AutoGenerateColumns = false, IsReadOnly = true, Height = 440, Width = 560 },
            owner = this,
            movementBox = new TextBox(),
            reasonBox = new TextBox()
        };
        foreach (var (header, path) in new[] { ("Codigo", "Code"), ("Nome", "Name"), ("Estoque", "StockQuantity"), ("Minimo", "MinimumStock"), ("Situacao", "StockStatusText") })
        {
            state.table.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) });
        }

        // This handler is hooked before SelectedIndex is set below, so selecting the first row
        // runs it for that row.
        state.table.SelectionChanged += state.Table_OnSelectionChanged;
        state.movementBox.PreviewKeyDown += state.MovementBox_OnPreviewKeyDown;
        state.reasonBox.PreviewKeyDown += state.ReasonBox_OnPreviewKeyDown;
        var summary = Row(Labeled("Produtos", state.totalProductsValue), Labeled("Estoque baixo", state.lowStockValue),
            Labeled("Unidades", state.totalUnitsValue), Labeled("Valor em estoque", state.inventoryValue));
        var form = Stack(state.selectedName, state.selectedMeta, state.selectedStatus, state.movementSummary,
            Labeled("Saldo", state.qtyBox), Labeled("Minimo", state.minBox), ActionButton("Salvar saldo", state.SaveStock_OnClick),
            Labeled("Quantidade do movimento (Enter = entrada)", state.movementBox), Labeled("Motivo", state.reasonBox),
            Row(ActionButton("Entrada", state.StockIn_OnClick), ActionButton("Saida", state.StockOut_OnClick)));
        form.Width = 340;
        dialog.Content = Row(Stack(state.table, summary), form);
        state.RefreshStockSummary();
        // With an empty list the index stays -1, no selection change is raised and the handler
        // does not run.
        state.table.SelectedIndex = sortedProducts.Count > 0 ? 0 : -1;
        dialog.ShowDialog();
    }

    /// <summary>
    /// The balance is the board total minus all recorded payments: total 100 with 30 paid gives 70,
    /// prefilled as "70,00" in pt-BR form so ParseMoney reads it back. An overpaid board gives a
    /// negative balance. Nothing changes unless ShowDialog returns true, so state.result must be
    /// set by then. After that, the payment is added, the board list and totals are refreshed and
    /// the store is saved before the status line is set.
    /// </summary>
    private void ShowPaymentDialog()
    {
        if (SelectedBoard is not TableTile board)
        {
            SetStatus("Selecione uma mesa ou um delivery para receber o pagamento.");
            return;
        }

        var dialog = NewDialog($"Pagamento {BoardKindLabel(board)} {board.Number}");
        var balance = board.Total - board.Payments.Sum(payment => payment.Amount);
        var state = new PaymentDialogState
        {
            amountBox = new TextBox { Text = balance.ToString("N2", Brazil) },
            balance = balance,
            message = new TextBlock { Text = $"Saldo: {Money(balance)}" },
            payerBox = new TextBox(),
            owner = this,
            methods = new ListBox { ItemsSource = new[] { "PIX", "DINHEIRO", "CARTAO" }, SelectedIndex = 0 },
            dialog = dialog
        };
        dialog.PreviewKeyDown += state.OnKeyDown;
        dialog.Loaded += (_, _) => FocusAndSelect(state.amountBox);
        dialog.Content = Stack(Labeled("Valor", state.amountBox), Labeled("Pagante", state.payerBox), Labeled("Forma", state.methods),
            state.message, ActionButton("Confirmar", state.OnConfirmClick));
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Adding a payment leaves board.Total alone; the balance is recomputed from Payments the
        // next time the dialog opens.
        board.Payments.Add(state.result);
        BoardList.Items.Refresh();
        RefreshTotals();
        SaveStore();
        SetStatus($"Pagamento {state.result.Method} de {Money(state.result.Amount)} em {BoardKindLabel(board)} {board.Number}");
    }

    /// <summary>
    /// There is no null check here: whatever board is selected becomes Current. Destinations are
    /// the sorted tables followed by the deliveries in stored order, copied at open. Only boards
    /// with lines are offered as sources, so a board holding only payments is not.
    /// </summary>
    private void ShowTransferDialog()
    {
        var dialog = NewDialog("Transferir comanda");
        var panel = new TableTransferPanel
        {
            Current = SelectedBoard!,
            SourceDetails = new StackPanel { Width = 340 },
            SourceList = new ListBox { Height = 360, Width = 240 },
            DestinationList = new ListBox { Height = 360, Width = 240 },
            SelectedDestination = new TextBlock { TextWrapping = TextWrapping.Wrap },
            TransferBoards = SortedTables().Concat(DeliveryTiles).ToList(),
            Owner = this,
            Dialog = dialog
        };
        // Created after the initializer because its click handler belongs to panel, which cannot
        // be referenced inside its own object initializer.
        panel.TransferButton = ActionButton("Transferir", panel.TransferButton_OnClick);
        panel.SourceList.SelectionChanged += panel.SourceList_OnSelectionChanged;
        panel.DestinationList.SelectionChanged += panel.DestinationList_OnSelectionChanged;
        // The source list's PreviewKeyDown handles Enter first; the window's handler sits on the
        // bubbling KeyDown, so it sees only the Enter that no control has taken.
        panel.SourceList.PreviewKeyDown += panel.SourceList_OnPreviewKeyDown;
        dialog.KeyDown += panel.Dialog_OnKeyDown;
        dialog.Loaded += panel.Dialog_OnLoaded;
        var sources = panel.TransferBoards.Where(board => board.Lines.Count > 0).ToList();
        panel.SourceList.ItemsSource = sources;
        // Setting SelectedItem after the SelectionChanged hooks runs
        // SourceList_OnSelectionChanged. If Current has no lines, nothing matches and the list
        // starts with no selection.
        panel.SourceList.SelectedItem = sources.FirstOrDefault(panel.BoardIsCurrent);
        // These run after the selection is set, so they see the initial source.
        panel.RefreshSourceDetails();
        panel.RefreshAvailableDestinations();
        dialog.Content = Stack(Row(Labeled("Origem (Enter vai ao destino)", panel.SourceList),
                Labeled("Destino (Enter transfere)", panel.DestinationList), panel.SourceDetails),
            panel.SelectedDestination, panel.TransferButton);
        dialog.ShowDialog();
    }

    /// <summary>
    /// The defaults are order type ENTREGA, print size PEQUENO, autoPrint on and a fee written
    /// "0,00" so ParseMoney reads it back. The driver list is a copy of every user name, taken when
    /// the dialog opens.
    /// </summary>
    private void ShowDeliveryDialog()
    {
        var dialog = NewDialog("Novo delivery");
        var state = new DeliveryDialogState
        {
            orderType = "ENTREGA",
            typeButtons = new(),
            feeBox = new TextBox { Text = "0,00" },
            printSize = "PEQUENO",
            sizeButtons = new(),
            printCard = new Border { BorderThickness = new Thickness(2), Padding = new Thickness(10), Cursor = Cursors.Hand },
            autoPrint = true,
            printTitle = new TextBlock { FontWeight = FontWeights.Bold },
            printHint = new TextBlock(),
            cpfBox = new TextBox(),
            phoneBox = new TextBox(),
            nameBox = new TextBox(),
            addressBox = new TextBox(),
            districtBox = new TextBox(),
            notesBox = new TextBox(),
            owner = this,
            driverBox = new ComboBox { ItemsSource = Users.Select(user => user.Name).ToList() },
            dialog = dialog
        };
        foreach (var type in new[] { "ENTREGA", "RETIRADA" })
        {
            // Each button gets its own choice object holding its value, so its click handler knows
            // which type it stands for. The size buttons below work the same way.
            state.typeButtons.Add(ActionButton(type, new OrderTypeChoice { type = type, dialogState = state }.OnClick));
        }

        foreach (var size in new[] { "PEQUENO", "GRANDE" })
        {
            state.sizeButtons.Add(ActionButton(size, new PrintSizeChoice { size = size, dialogState = state }.OnClick));
        }

        state.printCard.Child = Stack(state.printTitle, state.printHint);
        state.printCard.MouseLeftButtonUp += state.OnPrintCardClick;
        dialog.Content = Stack(Row(state.typeButtons.ToArray()), Labeled("Taxa de entrega", state.feeBox),
            Row(state.sizeButtons.ToArray()), state.printCard,
            ActionButton("Buscar cliente", state.OnPickCustomerClick), Labeled("CPF", state.cpfBox),
            Labeled("Telefone", state.phoneBox), Labeled("Nome", state.nameBox), Labeled("Endereco", state.addressBox),
            Labeled("Bairro", state.districtBox), Labeled("Observacoes", state.notesBox), Labeled("Entregador", state.driverBox),
            ActionButton("Criar pedido", state.OnCreateClick));
        // These run after the content is set, and the highlight calls receive the default type and
        // size.
        state.UpdatePrintCard();
        HighlightChoiceButtons(state.typeButtons, state.orderType);
        HighlightChoiceButtons(state.sizeButtons, state.printSize);
        dialog.ShowDialog();
    }

    /// <summary>
    /// The list is bound straight to the Customers list. A List raises no change notifications, so
    /// added or edited customers appear only when the list's items are refreshed.
    /// </summary>
    private void ShowCustomersDialog()
    {
        var dialog = NewDialog("Clientes");
        var panel = new CustomerEditorPanel
        {
            CpfBox = new TextBox(),
            NameBox = new TextBox(),
            PhoneBox = new TextBox(),
            AddressBox = new TextBox(),
            DistrictBox = new TextBox(),
            NotesBox = new TextBox(),
            CustomersList = new ListBox { ItemsSource = Customers, Height = 420, Width = 340 },
            Owner = this
        };
        panel.CustomersList.SelectionChanged += panel.CustomersList_OnSelectionChanged;
        var form = Stack(Labeled("CPF", panel.CpfBox), Labeled("Nome", panel.NameBox), Labeled("Telefone", panel.PhoneBox),
            Labeled("Endereco", panel.AddressBox), Labeled("Bairro", panel.DistrictBox), Labeled("Observacoes", panel.NotesBox),
            Row(ActionButton("Novo", panel.NewCustomer_OnClick), ActionButton("Salvar", panel.SaveCustomer_OnClick)));
        form.Width = 340;
        dialog.Content = Row(Stack(panel.CustomersList), form);
        dialog.ShowDialog();
    }

    /// <summary>
    /// Bound to Users itself, like the customer list. IsCashUser treats roles CAIXA and GERENTE as
    /// cash users whatever the Caixa box says.
    /// </summary>
    private void ShowUsersDialog()
    {
        var dialog = NewDialog("Usuarios");
        var state = new UsersDialogState
        {
            nameBox = new TextBox(),
            pinBox = new TextBox(),
            roleBox = new ComboBox { ItemsSource = new[] { "GERENTE", "CAIXA", "GARCOM" } },
            masterBox = new CheckBox { Content = "Master (todas as permissoes)" },
            transferBox = new CheckBox { Content = "Transferir" },
            cancelBox = new CheckBox { Content = "Cancelar" },
            discountBox = new CheckBox { Content = "Desconto" },
            productsBox = new CheckBox { Content = "Produtos" },
            reportsBox = new CheckBox { Content = "Relatorios" },
            cashBox = new CheckBox { Content = "Caixa" },
            usersList = new ListBox { ItemsSource = Users, Height = 360, Width = 300 },
            owner = this
        };
        state.usersList.SelectionChanged += state.OnUserSelected;
        var form = Stack(Labeled("Nome", state.nameBox), Labeled("PIN", state.pinBox), Labeled("Funcao", state.roleBox),
            state.masterBox, state.transferBox, state.cancelBox, state.discountBox, state.productsBox, state.reportsBox, state.cashBox,
            ActionButton("Salvar", state.OnSaveClick));
        form.Width = 300;
        dialog.Content = Row(Stack(state.usersList), form);
        dialog.ShowDialog();
    }

    /// <summary>
    /// The staff list is filled by RefreshStaffList rather than bound, and the password comes from
    /// a PasswordBox. The role choices are in a different order from the users dialog.
    /// </summary>
    private void ShowStaffDialog()
    {
        var dialog = NewDialog("Equipe");
        var panel = new StaffManagerPanel
        {
            Owner = this,
            StaffList = new ListBox { Height = 360, Width = 300 },
            NameBox = new TextBox(),
            NumberBox = new TextBox(),
            PasswordBox = new PasswordBox(),
            RoleBox = new ComboBox { ItemsSource = new[] { "GARCOM", "CAIXA", "GERENTE" } },
            Status = new TextBlock { Foreground = RedText }
        };
        panel.StaffList.SelectionChanged += panel.StaffList_OnSelectionChanged;
        var form = Stack(Labeled("Nome", panel.NameBox), Labeled("Numero", panel.NumberBox), Labeled("Senha", panel.PasswordBox),
            Labeled("Funcao", panel.RoleBox), panel.Status,
            Row(ActionButton("Novo", panel.New_OnClick), ActionButton("Salvar", panel.Save_OnClick)));
        form.Width = 300;
        dialog.Content = Row(Stack(panel.StaffList), form);
        panel.RefreshStaffList();
        dialog.ShowDialog();
    }

    /// <summary>
    /// The total text and the close button's caption are read once at open from _cashTotal and
    /// IsCashOpen. The movement list is bound to the ObservableCollection, so movements added while
    /// the dialog is open appear at once.
    /// </summary>
    private void ShowCashDialog()
    {
        var dialog = NewDialog("Caixa");
        var panel = new CashCountPanel
        {
            Owner = this,
            AmountBox = new TextBox(),
            ReasonBox = new TextBox(),
            TotalText = new TextBlock { FontSize = 20, FontWeight = FontWeights.Bold, Text = Money(_cashTotal) },
            List = new ListBox { ItemsSource = CashMovements, Height = 300, Width = 460 }
        };
        panel.CloseButton = ActionButton(IsCashOpen() ? "F10 Fechar caixa" : "F10 Abrir caixa", panel.CloseCash_OnClick);
        dialog.Content = Stack(panel.TotalText, Labeled("Valor", panel.AmountBox), Labeled("Motivo", panel.ReasonBox),
            Row(ActionButton("Entrada", panel.Entry_OnClick), ActionButton("Retirada", panel.Withdraw_OnClick), panel.CloseButton),
            panel.List);
        dialog.ShowDialog();
    }

    private sealed partial class StaffManagerPanel
    {
        /// <summary>
        /// A name is required. The number comes from the number box, and blank or unparseable text
        /// takes GetNextStaffNumber's highest-plus-one. A user with that number is updated in
        /// place; otherwise a new account is added with every permission flag false. Typing an
        /// existing number therefore overwrites that account's name, PIN and role, while its
        /// permission flags stay as they were. A typed 0 gives an account with no staff number
        /// text.
        /// </summary>
        public void Save_OnClick(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            {
                Status.Text = "Informe o nome do funcionario.";
                NameBox.Focus();
                return;
            }

            var number = ParseInt(NumberBox.Text, Owner.GetNextStaffNumber());
            var user = Owner.Users.FirstOrDefault(item => item.Number == number);
            if (user is null)
            {
                user = new UserAccount { Number = number };
                Owner.Users.Add(user);
            }

            // The name is stored trimmed and upper-cased with invariant rules, and login compares
            // names ignoring case. The PIN is kept exactly as typed, and an empty one is accepted.
            user.Name = NameBox.Text.Trim().ToUpperInvariant();
            user.Pin = PasswordBox.Password;
            // Falls back to GARCOM when no role is selected.
            user.Role = RoleBox.SelectedItem?.ToString() ?? "GARCOM";
            RefreshStaffList(user);
            Owner.SaveStore();
            Status.Text = "";
            Owner.SetStatus($"Funcionario salvo: {StaffNumber(user)} {user.Name} ({user.Role})");
        }
    }
}
