/*
 * Runs the main screen of the point of sale: it builds the window, shows the boards, the selected
 * board's lines and totals, and the filtered product list, and handles the keyboard, printing and
 * the cash register. The constructor loads the store first, then fills the mode list, the action
 * buttons and the product and totals views. Selection changes flow through RefreshBoardForMode and
 * RefreshTotals, which read the shared BoardTiles list and the list box selection. Every change to
 * board data is followed by SaveStore and then a screen refresh. The static helpers build the
 * controls, panels and buttons that the dialogs are made of.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace RestaurantePro.Windows;

// The main window's screen: the board, the selected board's lines and totals, the product list,
// the status line, the register's F10 and the small pieces that the dialogs are built from.
public partial class MainWindow
{
    /// <summary>
    /// RedText colours dialog error messages; GreenText is also the background of a highlighted
    /// choice button.
    /// </summary>
    public static readonly SolidColorBrush RedText = Solid("#A11D1D");
    public static readonly SolidColorBrush GreenText = Solid("#0F766E");

    /// <summary>
    /// Rebuilt by RefreshBoardForMode. SelectTable and the table box lookup use indexes into this
    /// list, so those indexes only hold until the next rebuild.
    /// </summary>
    public List<TableTile> BoardTiles { get; private set; } = new();

    public TableTile? SelectedBoard => BoardList.SelectedItem as TableTile;

    /// <summary>
    /// With no board selected this returns a new empty list each time, so anything added to it is
    /// not kept.
    /// </summary>
    public List<PaymentLine> Payments => SelectedBoard?.Payments ?? new List<PaymentLine>();

    public MainWindow()
    {
        InitializeComponent();
        // The store is loaded before the lists are filled, so the mode, product and totals
        // refreshes below read loaded data.
        LoadStore();
        ModeList.ItemsSource = new[] { "Mesas", "Delivery" };
        ModeList.SelectedItem = "Mesas";
        // Each pair is a button label and the dialog it opens. The click handler ignores the
        // sender and the event arguments.
        foreach (var (label, open) in new (string, Action)[]
                 {
                     ("Criar mesas", ShowCreateTablesDialog), ("Buscar produto", ShowProductSearchDialog),
                     ("Produtos", ShowProductEditorDialog), ("Estoque", ShowStockDialog),
                     ("Pagamento", ShowPaymentDialog), ("Transferir", ShowTransferDialog), ("Delivery", ShowDeliveryDialog),
                     ("Clientes", ShowCustomersDialog), ("Usuarios", ShowUsersDialog), ("Equipe", ShowStaffDialog),
                     ("Caixa", ShowCashDialog)
                 })
        {
            ButtonBar.Children.Add(ActionButton(label, (_, _) => open()));
        }

        FilterProducts();
        RefreshTotals();
    }

    /// <summary>
    /// ConvertFromString throws on text that is not a colour, and every call creates a new brush.
    /// </summary>
    public static SolidColorBrush Solid(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    public static void FocusAndSelect(Control control)
    {
        control.Focus();
        (control as TextBox)?.SelectAll();
    }

    /// <summary>
    /// A button counts as chosen only when its Content equals the value exactly, and at most that
    /// button turns green with white text.
    /// </summary>
    public static void HighlightChoiceButtons(List<Button> buttons, string value)
    {
        foreach (var button in buttons)
        {
            var chosen = Equals(button.Content, value);
            button.Background = chosen ? GreenText : Brushes.White;
            button.Foreground = chosen ? Brushes.White : Solid("#18222B");
        }
    }

    /// <summary>
    /// The colour string is used for both the border and the value text, while the label stays
    /// grey.
    /// </summary>
    public static UIElement DetailTotalTile(string label, string value, string colour) => new Border
    {
        BorderBrush = Solid(colour),
        BorderThickness = new Thickness(1),
        Padding = new Thickness(8),
        Margin = new Thickness(0, 0, 8, 0),
        Child = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = label, Foreground = Solid("#667684") },
                new TextBlock { Text = value, Foreground = Solid(colour), FontWeight = FontWeights.Bold }
            }
        }
    };

    /// <summary>
    /// The total is added first and docked right, so the last child, the quantity and name, fills
    /// the space left over. N0 shows the quantity without decimals.
    /// </summary>
    public static UIElement BuildTransferLineRow(TicketLine line)
    {
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        var total = new TextBlock { Text = Money(line.Total), FontWeight = FontWeights.Bold };
        DockPanel.SetDock(total, Dock.Right);
        row.Children.Add(total);
        row.Children.Add(new TextBlock { Text = $"{line.Quantity:N0} x {line.Name}" });
        return row;
    }

    /// <summary>
    /// Dialogs are owned by this window and centred on it, and they size themselves to their
    /// content with a minimum width of 380.
    /// </summary>
    public Window NewDialog(string title) => new()
    {
        Title = title,
        Owner = this,
        MinWidth = 380,
        FontSize = 14,
        SizeToContent = SizeToContent.WidthAndHeight,
        WindowStartupLocation = WindowStartupLocation.CenterOwner
    };

    public static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel { Margin = new Thickness(12) };
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }

        return panel;
    }

    public static StackPanel Labeled(string label, UIElement control) => new()
    {
        Margin = new Thickness(0, 0, 8, 6),
        Children = { new TextBlock { Text = label }, control }
    };

    public static Button ActionButton(string content, RoutedEventHandler click)
    {
        var button = new Button { Content = content, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 6, 6, 0) };
        button.Click += click;
        return button;
    }

    public void SetStatus(string text)
    {
        // Prefixes the message with the current hour and minute, for example "14:05  text".
        StatusText.Text = $"{DateTime.Now:HH:mm}  {text}";
    }

    public void RefreshBoardForMode()
    {
        // The selection is captured before ItemsSource is replaced, because replacing the source
        // can clear it.
        var selected = SelectedBoard;
        // In "Delivery" mode the list is a copy of the delivery tiles; any other mode shows the
        // sorted tables.
        BoardTiles = Equals(ModeList.SelectedItem, "Delivery") ? DeliveryTiles.ToList() : SortedTables();
        BoardList.ItemsSource = BoardTiles;
        // The old selection is kept only if the new list still contains it; otherwise nothing is
        // selected.
        BoardList.SelectedItem = selected is not null && BoardTiles.Contains(selected) ? selected : null;
        RefreshTotals();
    }

    public void SelectTable(int index, bool toggleHighlight)
    {
        // With toggleHighlight, picking the board that is already selected clears the selection.
        BoardList.SelectedIndex = toggleHighlight && BoardList.SelectedIndex == index ? -1 : index;
        if (BoardList.SelectedItem is not null)
        {
            BoardList.ScrollIntoView(BoardList.SelectedItem);
        }
    }

    /// <summary>
    /// Balance is the board total minus the sum of its payments: a total of 50 with 20 paid shows
    /// "Saldo: R$ 30,00". With no board every figure is zero.
    /// </summary>
    public void RefreshTotals()
    {
        var board = SelectedBoard;
        var paid = Payments.Sum(payment => payment.Amount);
        BoardTitle.Text = board is null ? "Nenhuma mesa selecionada" : $"{BoardKindLabel(board)} {board.Number}  {board.Status}";
        LinesList.ItemsSource = board?.Lines;
        // Items.Refresh redraws lines that changed inside the same list object, which reassigning
        // ItemsSource to that object alone may not show.
        LinesList.Items.Refresh();
        TotalText.Text = $"Total: {Money(board?.Total ?? 0)}";
        PaidText.Text = $"Pago: {Money(paid)}";
        BalanceText.Text = $"Saldo: {Money((board?.Total ?? 0) - paid)}";
        CashText.Text = IsCashOpen() ? $"Caixa aberto ({_currentUser}): {Money(_cashTotal)}" : "Caixa fechado. F10 abre o caixa.";
    }

    public void FilterProducts()
    {
        var filter = new ProductQueryFilter { query = ProductQueryBox.Text.Trim() };
        // Only active products that match the trimmed query are listed, sorted by name, in a new
        // list each time.
        ProductsList.ItemsSource = Products.Where(product => product.Active && filter.Matches(product))
            .OrderBy(product => product.Name).ToList();
    }

    public void ApplyProductSelection(ProductTile product)
    {
        // A product can only be added to a selected board; otherwise only the status line changes.
        if (SelectedBoard is not TableTile board)
        {
            SetStatus("Selecione uma mesa ou um delivery antes de lancar o produto.");
            return;
        }

        AddProductToBoard(board, product);
        // The board list is refreshed because adding a product can change the board's shown total
        // and status.
        BoardList.Items.Refresh();
        RefreshTotals();
        SaveStore();
        SetStatus($"{product.Name} lancado em {BoardKindLabel(board)} {board.Number}: {Money(board.Total)}");
    }

    public void TransferFullCommand(TableTile source, TableTile target)
    {
        TransferBoard(source, target);
        SaveStore();
        // The mode follows the target's kind so that RefreshBoardForMode puts the target in
        // BoardTiles before IndexOf looks it up.
        ModeList.SelectedItem = target.Kind == "DELIVERY" ? "Delivery" : "Mesas";
        RefreshBoardForMode();
        SelectTable(BoardTiles.IndexOf(target), toggleHighlight: false);
        SetStatus($"Transferido: {BoardKindLabel(source)} {source.Number} para {BoardKindLabel(target)} {target.Number}");
    }

    public bool TryPrintTextToDefaultPrinter(string text, string title, bool small, string header, string footer)
    {
        try
        {
            // Any failure, including having no default printer, is caught below and reported as
            // false.
            var printer = new PrintDialog { PrintQueue = LocalPrintServer.GetDefaultPrintQueue() };
            var document = new FlowDocument
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = small ? 9 : 12,
                PageWidth = small ? 280 : printer.PrintableAreaWidth,
                PageHeight = printer.PrintableAreaHeight,
                PagePadding = new Thickness(small ? 8 : 40),
                ColumnWidth = double.PositiveInfinity
            };
            // Empty header, body or footer parts add no paragraph.
            foreach (var part in new[] { header, text, footer }.Where(part => !string.IsNullOrEmpty(part)))
            {
                document.Blocks.Add(new Paragraph(new Run(part)));
            }

            printer.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, title);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public bool ToggleCashRegister()
    {
        // Whether the dialog opens or closes the register depends on the current state.
        var opening = !IsCashOpen();
        var dialog = NewDialog(opening ? "Abrir caixa" : "Fechar caixa");
        var panel = new CashConfirmPanel
        {
            Owner = this,
            OperatorBox = new TextBox { Text = _currentUser },
            PasswordBox = new PasswordBox(),
            AmountBox = new TextBox { Text = (opening ? 0 : _cashTotal).ToString("N2", Brazil) },
            Error = new TextBlock { Foreground = RedText, TextWrapping = TextWrapping.Wrap },
            Dialog = dialog
        };
        panel.OperatorBox.PreviewKeyDown += panel.OperatorBox_OnPreviewKeyDown;
        panel.PasswordBox.PreviewKeyDown += panel.PasswordBox_OnPreviewKeyDown;
        panel.AmountBox.PreviewKeyDown += panel.AmountBox_OnPreviewKeyDown;
        dialog.Loaded += panel.Dialog_OnLoaded;
        dialog.Content = Stack(
            Labeled("Operador (nome ou numero)", panel.OperatorBox),
            Labeled("Senha", panel.PasswordBox),
            Labeled(opening ? "Dinheiro inicial" : "Dinheiro contado", panel.AmountBox),
            panel.Error,
            ActionButton(opening ? "Abrir caixa" : "Fechar caixa", panel.Confirm_OnClick));
        dialog.ShowDialog();
        // A null Result means the dialog closed without a confirmed amount, so the register state,
        // the movements and the store stay unchanged.
        if (panel.Result is not decimal amount)
        {
            return false;
        }

        _cashOpen = opening;
        if (opening)
        {
            // _cashTotal is set only when opening, so on closing it still holds the expected
            // amount used in the reason below.
            _cashTotal = amount;
        }

        CashMovements.Add(new CashMovement
        {
            Type = opening ? "ABERTURA" : "FECHAMENTO",
            Amount = amount,
            Reason = opening ? "" : $"Esperado {Money(_cashTotal)}, diferenca {Money(amount - _cashTotal)}",
            User = _currentUser,
            When = DateTime.Now
        });
        SaveStore();
        RefreshTotals();
        SetStatus($"{CashMovementLabel(opening ? "ABERTURA" : "FECHAMENTO")}: {Money(amount)} ({_currentUser})");
        return true;
    }

    public CustomerRecord? ShowCustomerPickerDialog()
    {
        var dialog = NewDialog("Buscar cliente");
        var panel = new CustomerSearchPanel
        {
            Owner = this,
            QueryBox = new TextBox(),
            List = new ListBox { Height = 320 },
            Dialog = dialog
        };
        panel.QueryBox.TextChanged += panel.QueryBox_OnTextChanged;
        panel.List.MouseDoubleClick += panel.List_OnMouseDoubleClick;
        panel.List.PreviewKeyDown += panel.List_OnPreviewKeyDown;
        dialog.Content = Stack(Labeled("Nome, telefone, CPF, endereco ou bairro", panel.QueryBox), panel.List,
            ActionButton("Selecionar", panel.Select_OnClick));
        // The list is filled before the dialog is shown, so it is not empty before the first
        // keystroke.
        panel.Refresh();
        dialog.Loaded += (_, _) => panel.QueryBox.Focus();
        dialog.ShowDialog();
        // Returns whatever customer the panel holds when the dialog closes.
        return panel.SelectedCustomer;
    }

    private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // WPF reports F10 as Key.System with the real key in SystemKey, so both are checked.
        // Marking it handled keeps F10 from reaching the menu key behaviour.
        if ((e.Key == Key.System ? e.SystemKey : e.Key) == Key.F10)
        {
            ToggleCashRegister();
            e.Handled = true;
        }
    }

    private void ModeList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshBoardForMode();
    }

    private void BoardList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshTotals();
    }

    private void TableBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        var key = TableBox.Text.Trim().ToUpperInvariant();
        // The trimmed, upper-cased text matches a number exactly or after left-padding to six
        // zeros, so "12" finds "000012" and "D00001" matches as typed.
        var index = BoardTiles.FindIndex(board => board.Number == key || board.Number == key.PadLeft(6, '0'));
        if (index < 0)
        {
            SetStatus($"Mesa ou pedido {key} nao encontrado.");
        }
        else
        {
            SelectTable(index, toggleHighlight: false);
        }

        // The text is selected so the next number typed replaces it.
        TableBox.SelectAll();
        e.Handled = true;
    }

    private void ProductQueryBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        FilterProducts();
    }

    private void ProductsList_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ProductsList.SelectedItem is ProductTile product)
        {
            ApplyProductSelection(product);
        }
    }

    private void ProductsList_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && ProductsList.SelectedItem is ProductTile product)
        {
            ApplyProductSelection(product);
            e.Handled = true;
        }
    }

    private sealed partial class CreateTablesDialogState
    {
        /// <summary>
        /// These fields start as null! and must all be assigned by the dialog builder before any
        /// handler uses them.
        /// </summary>
        public TextBox startBox = null!;
        public TextBox countBox = null!;
        public TextBlock previewText = null!;
        public TextBlock status = null!;
        public MainWindow owner = null!;
        public Window dialog = null!;
    }
}
