using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using ObtaTec.Core;
using ObtaTec.Core.Models;
using ObtaTec.Core.Pdf;
using ObtaTec.Core.Persistence;
using ObtaTec.Core.Printing;
using ObtaTec.Core.Licensing;
using ObtaTec.Core.Users;
using LicenseManager = ObtaTec.Core.Licensing.LicenseManager;

namespace ObtaTec.App;

public partial class MainWindow
{
	private readonly LicenseManager _licenca = new();

	// What each file had before a part print lent it other settings (see EmprestarConfiguracao)
	private readonly Dictionary<DocumentItem, ConfiguracaoGuardada> _avulsoDeAntes = new();

	// The people who use the program. With only one, nothing changes.
	private readonly UserManager _usuarios = new();
	// The tooltip that each item already had so that it can be restored when the lock is unlocked.
	private readonly Dictionary<MenuItem, string?> _dicaOriginal = new();

	/// <summary>
	/// The one list of files. The grid shows it through _view, grouped.
	/// </summary>
	private readonly ObservableCollection<DocumentItem> _items = new();
	private CollectionViewSource _view = null!;

	// Resources
	private readonly PdfiumRenderer _renderer = new();
	private SheetPreviewService _preview = null!;
	private DocumentPreparer _preparer = null!;

	// State
	private AppSettings _settings = SettingsStore.Load();
	private List<ComboItem<string>>? _printerNames;
	private bool _loading = true;
	private readonly PrintQueue _fila = new();
	private readonly HashSet<string> _misturados = new(); // the email didn't have everything here; it already complained
	/// <summary>
	/// MinValue means no drag has happened yet.
	/// </summary>
	private DateTime _ultimoArrasto = DateTime.MinValue; // time of the last drag

	// Did the update check find access to the update folder/site at network level?
	// If not, the Downloads button stays hidden.
	private bool _veuServe = true;

	// Where the drawing server is. -1 means that there was no confirmation yet.
	private int _veuPastas = -1;  // GET /folders == 200
	private int _veuPdfs   = -1;  // GET /pdf/file == 200

	// ----- Analysis: runs in the background and only applies the result at the end
	private Task _analise = Task.CompletedTask;
	/// <summary>
	/// Used as a concurrent set; the byte value carries no meaning.
	/// </summary>
	private readonly ConcurrentDictionary<DocumentItem, byte> _removidosNaAnalise = new(); // Removed while analyzing

	/// <summary>Parts edited during the analysis. At the end, the settings from the email aren't imposed on them again.</summary>
	private readonly HashSet<DocumentItem> _mexidosNaAnalise = new();



	/// <summary>Quick view of the preparation steps of the item.</summary>
	public ObservableCollection<ColumnChip> ColumnStrip { get; } = new();

	// ----- Widths: shrink when minimized, return when expanded

	private readonly Dictionary<DataGridColumn, DataGridLength> _larguraFabrica = new();

	/// <summary>True when the Document column is the one that fills the leftover space (when another column is widened, it gives up this job).</summary>
	private bool _nomeOcupaSobra = true;

	public MainWindow()
	{
		InitializeComponent();
		// Created after InitializeComponent, since these services are built in the constructor
		// rather than at field initialization.
		_preview = new SheetPreviewService(_renderer, BuildCoverBuilder());
		_preparer = new DocumentPreparer(_renderer)
		{
			CostTable = _settings.CostTable,
			PreflightOptions = _settings.Preflight,
			AnalyzeColor = _settings.AnalyzeColorOnImport
		};

		_view = new CollectionViewSource { Source = _items };
		// The order of these descriptions sets the nesting: request, then part, then subfolder.
		_view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(DocumentItem.Group)));  // Header: the request
		_view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(DocumentItem.Part)));   // subtitle: the unit you can see
		_view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(DocumentItem.Subfolder))); // item folder inside the request
		Grid_Documents.ItemsSource = _view.View;

		// Any add or remove refreshes the empty state, totals, preview column and file position.
		_items.CollectionChanged += (_, _) => { UpdateEmptyState(); UpdateTotals(); UpdatePreviewColumn(); UpdateFilePosition(); };

		Grid_Documents.SizeChanged += (_, _) => FitNameColumn();

		// The static flag makes only the first window register the class handler.
		if (!_wheelGuardOn)
		{
			EventManager.RegisterClassHandler(typeof(ComboBox), UIElement.PreviewMouseWheelEvent,
				new MouseWheelEventHandler(Combo_Wheel));
			_wheelGuardOn = true;
		}

		Loaded += OnLoaded;
		Closing += OnClosing;
	}

	private void OnLoaded(object sender, RoutedEventArgs e)
	{
		_loading = true;
		FillDocCombos();
		FillPresetCombo();
		RefreshPrinterChips();
		_loading = false;

		RestoreColumnWidths();
		// Recorded after RestoreColumnWidths, so these widths include the restored ones.
		foreach (var c in Grid_Documents.Columns) _larguraFabrica[c] = c.Width;
		// The Document column fills the leftover space only when no saved column is wider than
		// LarguraMinima.
		_nomeOcupaSobra = !_settings.GridColumns.Any(p => p.Width > LarguraMinima);
		ApplyColumnPrefs();
		WatchColumnWidths();
		UpdatePreviewColumn();
		UpdateEmptyState();
		UpdateTotals();
		UpdateFilePosition();
		ShowPreview(null, 0);
		FitNameColumn();
		Lbl_Version.Text = "Versão v" + AppVersion.ToString(3);
		if (_settings.CheckUpdateOnStart) CheckUpdatesAsync(false);
		IniciarLicenca();
	}

	private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
	{
		// During printing, any answer other than Yes keeps the window open.
		if (_busy && System.Windows.MessageBox.Show(
			"Há uma impressão em andamento. Fechar mesmo assim?", "ObtaTec",
			MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
		{ e.Cancel = true; return; }

		// Printing, analysis and preview work are cancelled before the settings are saved.
		_cts?.Cancel();
		CancelarAnalise();
		_previewCts?.Cancel();
		RememberColumnWidths();
		RememberColumnPrefs();
		// A failed save is ignored so that the window still closes.
		try { SettingsStore.Save(_settings); } catch { }
	}

	private void FillDocCombos()
	{
		var r = _usuarios.Rights;

		// Printers: only the ones this person can choose
		var printers = PrinterCatalog.ListPrinterNames().Where(r.AllowsPrinter);
		// The first entry has the value "", meaning no printer is chosen.
		var combo = new List<ComboItem<string>> { ComboItem.Of("escolher...", "") };
		combo.AddRange(printers.Select(p => ComboItem.Of(p, p)));
		Cmb_DocPrinter.ItemsSource = combo;

		// Color: show the colors the person is allowed to use for this file.
		var cores = new List<ComboItem<ColorMode>>();
		// Only colors the rights allow are listed. If none are allowed, the combo is empty.
		if (r.Colors.Gray) cores.Add(ComboItem.Of("Tons de cinza", ColorMode.Grayscale));
		if (r.Colors.Color) cores.Add(ComboItem.Of("Colorido", ColorMode.Color));
		Cmb_DocColor.ItemsSource = cores;

		var duplexOpcoes = new List<ComboItem<Duplex>>();
		if (r.Sides.Simplex) duplexOpcoes.Add(ComboItem.Of("Só Frente", Duplex.Simplex));
		if (r.Sides.LongEdge) duplexOpcoes.Add(ComboItem.Of("Frente e Verso - Borda Maior", Duplex.Vertical));
		if (r.Sides.ShortEdge) duplexOpcoes.Add(ComboItem.Of("Frente e Verso - Borda Menor", Duplex.Horizontal));
		Cmb_DocDuplex.ItemsSource = duplexOpcoes;

		Cmb_DocBooklet.ItemsSource = new[] { ComboItem.Of("", false), ComboItem.Of("", true) };
		Cmb_DocNUp.ItemsSource = new[] { ComboItem.Of("1 página", NUpLayout.One), ComboItem.Of("2 páginas", NUpLayout.Two),
			ComboItem.Of("4 páginas", NUpLayout.Four), ComboItem.Of("6 páginas", NUpLayout.Six), ComboItem.Of("9 páginas", NUpLayout.Nine) };
		Cmb_DocScale.ItemsSource = new[] { ComboItem.Of("Ajustar a folha", ScaleMode.FitToPage), ComboItem.Of("Reduzir se não couber", ScaleMode.ShrinkToFit),
			ComboItem.Of("Tamanho real", ScaleMode.ActualSize), ComboItem.Of("Personalizada (%)", ScaleMode.Custom) };
		Cmb_DocDpi.ItemsSource = new[] { ComboItem.Of("", 150), ComboItem.Of("", 200), ComboItem.Of("", 300), ComboItem.Of("", 600) };
	}

	/// <summary>Quick tab at the end of the item: what has already been checked/changed and what is exceptional.</summary>
	/// <param name="OK">true = indicator, false = alert, null = neutral.</param>
	public sealed record ColumnChip(string Texto, string Detalhe, bool? OK);
}
