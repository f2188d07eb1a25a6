using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ObtaTec.Core.Instructions;
using ObtaTec.Core.Models;
using ObtaTec.Core.Pdf;
using ObtaTec.Core.Persistence;
using ObtaTec.Core.Printing;
using ObtaTec.Core.Users;

namespace ObtaTec.App;

public partial class MainWindow
{
	/// <summary>
	/// Opens a saved work. If loading fails, the method stops before the list is touched. When the
	/// list already has files and a print is running, the only choice is to merge. Otherwise the
	/// person chooses to replace, merge or cancel.
	/// </summary>
	private async Task AbrirSessaoAsync(string caminho)
	{
		SessionFile sessao;
		try { sessao = SessionFile.Load(caminho); }
		catch (Exception ex)
		{
			System.Windows.MessageBox.Show("Não consegui abrir o trabalho:\n\n" + ex.Message, "Abrir trabalho",
				System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
			return;
		}

		if (_items.Count > 0)
		{
			if (_busy)
			{
				if (System.Windows.MessageBox.Show("Há uma impressão em andamento, então a lista atual não pode ser trocada." + "\n\nJuntar o trabalho salvo com a lista atual?", "Abrir trabalho",
					MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
			}
			else
			{
				var escolha = System.Windows.MessageBox.Show("A lista já tem arquivos.\n\n" + "Sim: trocar a lista atual pelo trabalho salvo.\n" + "Não: juntar o trabalho salvo com a lista atual.", "Abrir trabalho",
					MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
				if (escolha == MessageBoxResult.Cancel) return;
				if (escolha == MessageBoxResult.Yes) LimparListaParaSessao();
			}
		}

		// Paths are compared ignoring case. A saved file whose path is already in the list, or
		// appears twice in the saved work, is counted as repeated and skipped. Each path therefore
		// enters the list at most once.
		var jaEstao = new HashSet<string>(_items.Select(i => i.FilePath), StringComparer.OrdinalIgnoreCase);
		var sumidos = new List<string>();
		var repetidos = 0;
		var chegaram = new List<DocumentItem>();

		// While _bulkAdd is set, UpdateTotals returns at once, so the totals are not recomputed
		// for every file added. The finally clears the flag and refreshes every view once, even
		// when building a group or item throws.
		_bulkAdd = true;
		try
		{
			foreach (var pedido in sessao.Pedidos)
			{
				OrderGroup grupo;
				if (pedido.Soltos)
					grupo = _loose ??= new OrderGroup("Arquivos soltos", "", null) { Subtitle = pedido.Subtitulo };
				else
				{
					grupo = new OrderGroup(pedido.Titulo, pedido.Pasta, LerFicha(pedido.Ficha))
					{
						Subtitle = pedido.Subtitulo,
						SettingsLine = pedido.LinhaDaFicha,
						ConferenceBadge = pedido.Conferencia,
						ConferenceDetail = pedido.ConferenciaDetalhe,
						ConferenceWarning = pedido.ConferenciaAviso
					};

					grupo.AddNotes(pedido.Notas);
					foreach (var aviso in pedido.Avisos) grupo.AddAlert(aviso);
				}

				// Part numbers must be unique within an order, because ToDictionary throws on a
				// repeated Numero.
				var partes = pedido.Partes.ToDictionary(sp => sp.Numero,
					sp => new OrderPart(sp.Numero, sp.Titulo, sp.Pasta, LerFicha(sp.Ficha)) { IsExpanded = sp.Aberta });

				foreach (var guardado in pedido.Arquivos)
				{
					// A missing file goes only to the warning list. Its path is not added to
					// jaEstao.
					if (!File.Exists(guardado.Caminho)) { sumidos.Add(guardado.Caminho); continue; }
					if (!jaEstao.Add(guardado.Caminho)) { repetidos++; continue; }

					// A null Configuracao gets new default settings. A Parte of 0, or a number not
					// among this order's parts, becomes OrderPart.Nenhuma.
					var item = new DocumentItem(guardado.Caminho, guardado.Configuracao ?? NewDocumentSettings())
					{
						Group      = grupo,
						Part       = guardado.Parte > 0 && partes.TryGetValue(guardado.Parte, out var sp) ? sp : OrderPart.Nenhuma,
						Subfolder  = guardado.Subpasta ?? "",
						OrderNumber  = guardado.Pedido,
						CustomerName = guardado.Cliente,
						ExpectedPages = guardado.PaginasDaFicha,
						RoutedBy     = guardado.RoteadoPor,
						PrintCount   = guardado.VezesImpresso,
						PrintedAt    = guardado.ImpressoEm
					};
					// Driver
					if (guardado.Driver is { Length: > 0 } && !string.IsNullOrWhiteSpace(guardado.DriverImpressora))
						item.SetDriverSettings(guardado.Driver, guardado.DriverImpressora, guardado.DriverResumo ?? "");
					item.SheetChanges.AddRange(guardado.DaFicha ?? new List<string>());
					_mexidosNaAnalise.Add(item);

					_items.Add(item);
					chegaram.Add(item);
				}
			}
		}
		finally { _bulkAdd = false; UpdateEmptyState(); UpdateTotals(); UpdatePreviewColumn(); UpdateFilePosition(); RefreshPrinterChips(); }

		// Keeps the folder for the next open
		_settings.LastSessionFolder = Path.GetDirectoryName(caminho) ?? "";
		SettingsStore.Save(_settings);

		// At most 12 missing paths are listed, followed by "..." when there are more.
		if (sumidos.Count > 0)
			System.Windows.MessageBox.Show(
				(sumidos.Count == 1 ? "1 arquivo não foi encontrado" : $"{sumidos.Count} arquivos não foram encontrados") +
				" e ficou de fora (foi movido ou apagado depois de salvar):\n\n" +
				string.Join("\n", sumidos.Take(12).Select(s => "•  " + s)) + (sumidos.Count > 12 ? "\n..." : ""),
				"Abrir trabalho", MessageBoxButton.OK, MessageBoxImage.Warning);

		// When nothing new arrived, no analysis runs. The progress text explains why only when no
		// file was missing, because the warning above already covered that case.
		if (chegaram.Count == 0)
		{
			if (sumidos.Count == 0) Lbl_Progress.Text = repetidos > 0 ? "Todos os arquivos do trabalho já estão na lista." : "O trabalho salvo não tem arquivos.";
			return;
		}

		Lbl_Progress.Text = $"Trabalho aberto: {chegaram.Count} arquivo(s)" + (repetidos > 0 ? $", {repetidos} já estavam na lista." : ".");
		// The first arrival is selected only when nothing is selected. The finally clears
		// _naoAbrirParte even if the selection handlers throw.
		if (Grid_Documents.SelectedItems.Count == 0) { _naoAbrirParte = true; try { Grid_Documents.SelectedItem = chegaram[0]; } finally { _naoAbrirParte = false; } }
		// Only the files that just arrived are analysed.
		await AnalyzeAsync(chegaram);
	}

	private static OrderSheet? LerFicha(string caminho)
	{
		// A blank path, a missing file or a parse failure all give null. The group or part is then
		// built without a sheet instead of failing the whole load.
		if (string.IsNullOrWhiteSpace(caminho) || !File.Exists(caminho)) return null;
		try { return InstructionParser.ParseFile(caminho); } catch { return null; }
	}

	/// <summary>Empties the list so that an opened work takes its place.</summary>
	private void LimparListaParaSessao()
	{
		// The analysis is cancelled before the list empties. _loose is dropped so the next loose
		// file creates a fresh group.
		CancelarAnalise();
		_items.Clear();
		_loose = null;
		_preview.Clear();
		ShowPreview(null, 0);
		RefreshPrinterChips();
	}

	private void Exit_Click(object sender, RoutedEventArgs e) => Close();
	private void About_Click(object sender, RoutedEventArgs e) => AbrirJanelaDeVersao();

	/// <summary>Opens the product page in the browser.</summary>
	private void Site_Click(object sender, RoutedEventArgs e)
	{
		try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.produto-impressao.example") { UseShellExecute = true }); }
		catch (Exception ex) { System.Windows.MessageBox.Show("Não consegui abrir o navegador:\n\n" + ex.Message + "\n\nO endereço é www.produto-impressao.example", "ObtaTec", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); }
	}
	/// <summary>
	/// Signs in with the users list already on disk, before any refresh. It returns false only when
	/// user control is on, no remembered login works and the login window is given up; in that case
	/// PedirLogin has already closed the window. Changed goes through the Dispatcher so
	/// AplicarPermissoes runs on the window's thread.
	/// </summary>
	private bool EntrarComACopiaLocal()
	{
		_usuarios.Load(); // the copy that already exists
		_usuarios.Changed += (_, _) => Dispatcher.InvokeAsync(AplicarPermissoes);
		if (_usuarios.Enabled && !_usuarios.EntrarLembrado() && !PedirLogin(fecharSeDesistir: true)) return false;
		AplicarPermissoes();
		return true;
	}

	/// <summary>Gets the list of users from the sub. Without the internet nothing changes.</summary>
	private async Task AtualizarUsuariosAsync()
	{
		// Without license state or a secret, no refresh happens and the local copy stays.
		var licenca = _licenca.State;
		if (licenca is null || string.IsNullOrEmpty(licenca.Secret)) return;

		var estava = _usuarios.Enabled;
		// A failed refresh leaves users and permissions as they were.
		if (!await _usuarios.RefreshAsync(_licenca.MachineCode, licenca.Secret, _usuarios.Current?.Id)) return;

		if (_usuarios.Enabled && _usuarios.Current is null)
		{
			// During a print no login window opens, and permissions are not reapplied until a
			// later refresh.
			if (_busy) return;
			// Giving up this login closes the window.
			if (!_usuarios.EntrarLembrado() && !PedirLogin(fecharSeDesistir: true)) return;
		}
		else if (!_usuarios.Enabled && estava) _usuarios.Sair();

		AplicarPermissoes();
	}

	private bool PedirLogin(bool fecharSeDesistir = true)
	{
		var janela = new LoginWindow(_usuarios, _settings.LastUserLogin, _licenca.Payload?.Company ?? "");
		if (IsLoaded) janela.Owner = this;
		// The Owner is set only once this window is loaded. Cancelling closes the program only
		// when fecharSeDesistir is true.
		if (janela.ShowDialog() != true)
		{
			if (fecharSeDesistir) Close();
			return false;
		}

		// The login is saved only when it changed. A failed save is ignored so that the successful
		// login still counts.
		if (_settings.LastUserLogin != janela.EnteredLogin)
		{
			_settings.LastUserLogin = janela.EnteredLogin;
			try { SettingsStore.Save(_settings); } catch { }
		}
		return true;
	}

	private void SwitchUser_Click(object sender, RoutedEventArgs e) => TrocarDeUsuario();
	private void SwitchUserChip_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => TrocarDeUsuario();

	/// <summary>Sign out and back in later, whether in the menu or clicking on the chip.</summary>
	private void TrocarDeUsuario()
	{
		// The remembered login is dropped and permissions are applied while signed out, so nothing
		// stays unlocked behind the login window. If the login is cancelled, Voltar restores the
		// previous user.
		if (!_usuarios.Enabled) return;
		var atual = _usuarios.Current;
		_usuarios.Esquecer();
		_usuarios.Sair();
		AplicarPermissoes();
		if (!PedirLogin(fecharSeDesistir: false)) _usuarios.Voltar(atual); // gave up: back to the same one
		AplicarPermissoes();
	}

	/// <summary>True when the current user has the permission. Otherwise, it opens the unlock window.</summary>
	private bool Liberado(Func<UserPermissions, bool> oQue, string nome)
	{
		// Any answer from the unlock window other than true counts as denied.
		if (!_usuarios.Enabled || oQue(_usuarios.Rights)) return true;
		return new UnlockWindow(_usuarios, nome) { Owner = this }.ShowDialog() == true;
	}

	/// <summary>True when the current user can print this file with its planned configuration.</summary>
	private bool PodeUsar(DocumentItem item)
	{
		if (!_usuarios.Enabled) return true;
		var r = _usuarios.Rights;
		// A file is barred when any printer it will go to is blocked, when any segment uses a
		// blocked colour, side or tray, or when the whole-file settings do. Null segments count as
		// none.
		foreach (var impressora in CopyPlanner.PrintersOf(item)) if (!r.AllowsPrinter(impressora)) return false;

		foreach (var trecho in item.Settings.Segments ?? new List<PrintSegment>())
			if (!r.AllowsColor(trecho.ColorMode) || !r.AllowsDuplex(trecho.Duplex) || !r.AllowsTray(trecho.PaperSource)) return false;

		// A booklet is checked against BookletDuplex, not Duplex.
		var lado = item.Settings.Imposition == ImpositionMode.SaddleStitchBooklet ? item.Settings.BookletDuplex : item.Settings.Duplex;
		return r.AllowsDuplex(lado) && r.AllowsColor(item.Settings.ColorMode) && r.AllowsTray(item.Settings.PaperSource);
	}

	/// <summary>Before printing: if someone is logged in and the batch contains settings with restrictions, it stops and shows the details to the person logged in.</summary>
	private bool PermissaoPermiteImprimir(IReadOnlyList<DocumentItem> lote)
	{
		if (!_usuarios.Enabled) return true;

		var barrados = lote.Where(i => !PodeUsar(i)).ToList();
		if (barrados.Count == 0) return true;

		// Shows at most 8 names, then "e mais N".
		var linhas = string.Join("\n", barrados.Take(8).Select(i => "  •  " + i.FileName));
		if (barrados.Count > 8) linhas += $"\n  ... e mais {barrados.Count - 8}";

		var escolha = System.Windows.MessageBox.Show(this,
			$"{barrados.Count} arquivo(s) estão configurados com impressora, bandeja, lado ou cor que não estão " +
			$"liberados para {_usuarios.CurrentName}:\n\n{linhas}\n\n" +
			"Um administrador pode liberar agora, ou você pode corrigir a configuração destes arquivos.",
			"ObtaTec", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
		// Only OK leads to the unlock window. Cancel stops the print.
		if (escolha != MessageBoxResult.OK) return false;

		return new UnlockWindow(_usuarios, "Imprimir com esta configuração") { Owner = this }.ShowDialog() == true;
	}

	/// <summary>Applies the signed-in person's permissions without restarting the program: menus, printers, values, and the required-setting marks.</summary>
	private void AplicarPermissoes()
	{
		var r = _usuarios.Rights;
		// DocumentItem.Rights is static, so it applies to every item. It is null when there is no
		// user control.
		var aberto = !_usuarios.Enabled; // no user control: everything is available
		DocumentItem.Rights = aberto ? null : r;

		Box_Usuario.Visibility     = aberto ? Visibility.Collapsed : Visibility.Visible;
		Mn_TrocarUsuario.Visibility = aberto ? Visibility.Collapsed : Visibility.Visible;
		Lbl_Usuario.Text           = _usuarios.CurrentName;
		Lbl_UsuarioTitulo.Text     = _usuarios.CurrentIsAdmin && !aberto ? "Administrador" : "Usuário";

		Travar(Mn_Config, r.Settings);
		Travar(Mn_Padroes, r.Defaults);
		Travar(Mn_Perfis, r.Keywords);
		Travar(Mn_Bandejas, r.TrayMap);
		Travar(Mn_Custo, r.EditCost);
		Travar(Mn_Atualizar, r.Update);
		Travar(Mn_Assinatura, r.Subscription);
		Box_Cost.Visibility = r.SeeCost ? Visibility.Visible : Visibility.Collapsed;
		// The person's column preference is read here but never changed.
		Col_Custo.Visibility = r.SeeCost && Pref(Col_Custo).Visible ? Visibility.Visible : Visibility.Collapsed;   // a coluna Custo mostra o valor do painel

		// Refreshes the lists: they no longer offer the blocked printers and trays.
		_loadingPanel = true; try { FillDocCombos(); } finally { _loadingPanel = false; }   // combos trocados não reescrevem os selecionados
		LoadPanel(SelectedItems());
	}

	private void Travar(MenuItem item, bool pode)
	{
		// The first tooltip seen for each menu item is kept, so unlocking restores it. A locked
		// item is only dimmed, not disabled; its click handler goes through Liberado.
		if (!_dicaOriginal.ContainsKey(item)) _dicaOriginal[item] = item.ToolTip as string;
		item.Opacity = pode ? 1 : 0.45;
		item.ToolTip = pode ? _dicaOriginal[item] : "Precisa da senha de um administrador para abrir";
	}

	/// <summary>True when this part is already in the print queue, so changing it no longer changes what is printed.</summary>
	private bool EmImpressao(DocumentItem item) => _fila.Contains(item);

	/// <summary>What in the list can still go into the queue: prepared and not printing.</summary>
	private List<DocumentItem> ProntosParaFila(IEnumerable<DocumentItem> itens) => itens.Where(i => i.CanPrint && !EmImpressao(i)).ToList();

	/// <summary>The parts whose printing and settings can still be changed.</summary>
	private List<DocumentItem> EditaveisDaSelecao() => SelectedItems().Where(i => !EmImpressao(i)).ToList();

	/// <summary>Enables the editing panel when at least one part that can still be edited is selected.</summary>
	private void AtualizarPainelHabilitado()
	{
		var editaveis = EditaveisDaSelecao();
		Panel_Doc.IsEnabled = editaveis.Count > 0;
		// Copying to the selection needs at least two editable parts. Saving a preset needs any
		// selection, even parts already in the queue.
		Btn_CopyToSelected.IsEnabled = editaveis.Count > 1;
		Btn_SavePreset.IsEnabled = SelectedItems().Count > 0;
		AtualizarBotaoSelecionados();
	}

	/// <summary>When the selection allows printing, the button on the console prints the selected ones.</summary>
	private void AtualizarBotaoSelecionados()
	{
		var n = SelectedItems().Count;
		Btn_PrintSelected.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
		Btn_PrintSelected.Content = n == 1 ? "Imprimir selecionado" : $"Imprimir selecionados ({n})";
		Btn_PrintSelected.IsEnabled = !_esperandoAnalise; // waits while the analysis finishes
	}

}
