/*
 * Handles the main window's license banner and account flow, partial printing of files, and saving
 * and opening work sessions. Account_Click, AbrirAssinar and VerificarPelaFaixaAsync open license
 * dialogs or query the server, and all three redraw the banner afterwards through
 * AtualizarFaixaLicenca, which rebuilds its text, colours and buttons from the license status.
 * Partial printing runs from the three context-menu handlers into ImprimirParteAsync. That method
 * filters the targets, shows PartPrintWindow and lends the chosen settings to each file, keeping
 * the originals in _avulsoDeAntes. DesfazerAvulsos restores them when the batch is not printed.
 * Saving builds a SessionFile from the visible items grouped by order, and opening hands the
 * chosen path to AbrirSessaoAsync.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using ObtaTec.Core;
using ObtaTec.Core.Instructions;
using ObtaTec.Core.Licensing;
using ObtaTec.Core.Models;
using ObtaTec.Core.Persistence;
using ObtaTec.Core.Users;

namespace ObtaTec.App;

public partial class MainWindow : Window
{
    // ---------- licença e conta ----------

    private void Account_Click(object sender, RoutedEventArgs e)
    {
        // When the check on the Subscription right fails, no window opens.
        if (!Liberado(p => p.Subscription, "A assinatura"))
            return;

        // Without an activation the account window is never shown: NotActivated goes to the
        // blocked window, and any other status goes to the activation screen with no message.
        if (!_licenca.IsActivated)
        {
            // Sem vínculo válido: se o login ainda nem passou, é o bloqueio
            // (com tentativa); senão, a tela de entrar.
            if (_licenca.Status == LicenseStatus.NotActivated)
                new BlockedWindow(_licenca) { Owner = this }.ShowDialog();
            else
                MostrarAtivacao(null);
            return;
        }

        var janela = new AccountWindow(_licenca) { Owner = this };
        janela.ShowDialog();
        // The banner is redrawn as soon as the modal account window closes, because that window
        // may have changed the license state. Right after this, an unlink opens the activation
        // screen with its own message, and a NeedsActivation status opens it with the license
        // message.
        AtualizarFaixaLicenca();

        // Se o vínculo caiu de verdade (ou a máquina acabou de ser desvinculada),
        // volta para a tela de entrar.
        if (!janela.Unlinked && _licenca.Status == LicenseStatus.NeedsActivation)
            MostrarAtivacao(_licenca.Message);
        else if (janela.Unlinked)
            MostrarAtivacao("Esta máquina foi desvinculada. Para usar aqui de novo, entre com o e-mail e a senha.");
    }

    // A faixa do topo: diz o estado da licença e oferece o botão certo.
    private void AtualizarFaixaLicenca()
    {
        // Every call rebuilds the buttons, so they are cleared first; without this each refresh
        // would add duplicates.
        Faixa_Botoes.Children.Clear();

        // The payload may be null, and the Trial branch then counts days from zero.
        var vale = _licenca.Payload;
        var hoje = LicenseManager.Today;

        string texto;
        Brush fundo, cor;

        switch (_licenca.Status)
        {
            case LicenseStatus.Trial:
            {
                // Days left are the paid-until day number minus today's. For example, paid until
                // the 12th with today the 10th gives 2 and "faltam 2 dias"; 1 gives "falta 1 dia";
                // zero or less gives "último dia".
                var dias = (vale?.PaidUntilDate.DayNumber ?? 0) - hoje.DayNumber;
                texto = dias > 0
                    ? $"Teste grátis: falta{(dias == 1 ? "" : "m")} {dias} dia{(dias == 1 ? "" : "s")}."
                    : "Teste grátis: último dia.";
                // Only the first matching subscription value adds text: "authorized", then
                // "vitalicia", then any value TemCobranca accepts.
                if (_licenca.State?.Subscription == "authorized")
                    texto += " A assinatura já está feita; a primeira cobrança vem no fim do teste.";
                else if (_licenca.State?.Subscription == "vitalicia")
                    texto += " Sua licença é vitalícia: não há mensalidade.";
                else if (Lic.TemCobranca(_licenca.State?.Subscription))
                    texto += " O pagamento já foi gerado; o mês pago começa quando o teste terminar.";
                (fundo, cor) = (Lic.FundoAzul, Lic.AzulEscuro);
                // Sem cobrança gerada, a faixa já oferece assinar durante o teste.
                if (!Lic.TemCobranca(_licenca.State?.Subscription))
                    BotaoFaixa("Assinar agora", "PrimaryButton", AbrirAssinar);
                break;
            }
            // The texts for this case come straight from the license message.
            case LicenseStatus.PaymentDue:
                // Com PIX ou boleto, "Pagar agora" leva à conta; nos outros casos falta
                // atualizar o pagamento da assinatura.
                texto = _licenca.Message;
                (fundo, cor) = (Lic.FundoAmbar, Lic.Ambar);
                // The pix/boleto button reruns Account_Click with all its checks; any other
                // subscription value opens the subscribe window. The verify button is added in
                // both cases.
                if (_licenca.State?.Subscription is "pix" or "boleto")
                    BotaoFaixa("Pagar agora", "AccentButton", () => Account_Click(this, new RoutedEventArgs()));
                else
                    BotaoFaixa("Atualizar pagamento", "AccentButton", AbrirAssinar);
                BotaoFaixa("Já paguei, verificar", null, async () => await VerificarPelaFaixaAsync());
                break;
            // Guards are tried in order, so pix or boleto with 5 days or fewer left wins over the
            // next case. A past due date gives a negative difference and also matches. For
            // example, paid until the 20th with today the 15th gives 5, which shows the warning.
            case LicenseStatus.Active when vale != null
                && _licenca.State?.Subscription is "pix" or "boleto"
                && vale.PaidUntilDate.DayNumber - hoje.DayNumber <= 5:
                texto = $"A mensalidade vence em {vale.PaidUntilDate:dd/MM/yyyy}. " +
                    (_licenca.State?.Subscription == "pix" ? "Gere o PIX do próximo mês." : "Gere o boleto do próximo mês.");
                (fundo, cor) = (Lic.FundoAmbar, Lic.Ambar);
                BotaoFaixa("Pagar agora", "AccentButton", () => Account_Click(this, new RoutedEventArgs()));
                BotaoFaixa("Já paguei, verificar", null, async () => await VerificarPelaFaixaAsync());
                break;
            // This guard fires at 3 days or fewer for subscriptions without a generated charge. An
            // Active license matching neither guard falls to default and the banner is hidden.
            case LicenseStatus.Active when vale != null
                && !Lic.TemCobranca(_licenca.State?.Subscription)
                && vale.PaidUntilDate.DayNumber - hoje.DayNumber <= 3:
                // Sem cobrança automática, o aviso precisa aparecer antes — senão o
                // primeiro aviso dela é o bloqueio.
                texto = $"A assinatura vence em {vale.PaidUntilDate:dd/MM/yyyy} e não tem cobrança automática.";
                (fundo, cor) = (Lic.FundoAmbar, Lic.Ambar);
                BotaoFaixa("Assinar agora", "AccentButton", AbrirAssinar);
                break;
            // NotActivated gets no button, Suspended gets "Regularizar" and "Verificar agora", and
            // Offline gets only "Verificar agora".
            case LicenseStatus.NotActivated:
            case LicenseStatus.Suspended:
            case LicenseStatus.Offline:
                texto = "Impressão bloqueada: " + _licenca.Message;
                (fundo, cor) = (Lic.FundoVermelho, Lic.Vermelho);
                if (_licenca.Status == LicenseStatus.Suspended)
                    BotaoFaixa("Regularizar", "AccentButton", AbrirAssinar);
                if (_licenca.Status != LicenseStatus.NotActivated)
                    BotaoFaixa("Verificar agora", null, async () => await VerificarPelaFaixaAsync());
                break;
            // Any status not handled above, such as NeedsActivation or Active far from the due
            // date, hides the banner and returns before the label is touched.
            default:
                Faixa_Licenca.Visibility = Visibility.Collapsed;
                return;
        }

        // This point is only reached from cases that assigned texto, fundo and cor.
        Lbl_Licenca.Text = texto;
        Lbl_Licenca.Foreground = cor;
        Faixa_Licenca.Background = fundo;
        Faixa_Licenca.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Every banner button is built through this helper, which appends it to Faixa_Botoes in call
    /// order, so the order of BotaoFaixa calls is the order shown.
    /// </summary>
    private void BotaoFaixa(string texto, string? estilo, Action clique)
    {
        // A faixa do topo é pequena: o botão sai mais baixo e com letra menor.
        var botao = Lic.Botao(texto, estilo, (_, _) => clique());
        botao.Padding = new Thickness(12, 3, 12, 3);
        botao.MinHeight = 26;
        botao.FontSize = 12;
        Faixa_Botoes.Children.Add(botao);
    }

    private void AbrirAssinar()
    {
        // ShowDialog blocks until the subscribe window closes, so the banner is redrawn with
        // whatever it changed.
        new SubscribeWindow(_licenca) { Owner = this }.ShowDialog();
        AtualizarFaixaLicenca();
    }

    private async Task VerificarPelaFaixaAsync()
    {
        // The buttons stay disabled during the check so a second click cannot start another one.
        // The finally block re-enables them and redraws the banner on every path.
        Faixa_Botoes.IsEnabled = false;
        try
        {
            // A forced check that returns false is reported as no contact with the server.
            if (!await _licenca.CheckAsync(force: true))
            {
                MessageBox.Show(this, "Não consegui falar com o servidor. Confira a internet.",
                    "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // When the server asks for activation again, the activation screen opens with its
            // message.
            if (_licenca.Status == LicenseStatus.NeedsActivation)
            {
                MostrarAtivacao(_licenca.Message);
                return;
            }
            // A confirmation only appears when printing is allowed and the status is Active; in
            // any other case the redrawn banner is the only feedback.
            if (_licenca.CanPrint && _licenca.Status == LicenseStatus.Active)
                MessageBox.Show(this, "Tudo certo com a assinatura.", "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Exceptions become a warning box here instead of escaping the async lambda the banner
            // button calls.
            MessageBox.Show(this, ex.Message, "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            Faixa_Botoes.IsEnabled = true;
            AtualizarFaixaLicenca();
        }
    }

    // ---------- imprimir uma parte ----------

    // Três entradas: a capa numa impressora (a colorida), o miolo em outra (a do P&B) e as
    // páginas que a pessoa escolher.

    private async void CtxOnlyCover_Click(object sender, RoutedEventArgs e) => await ImprimirParteAsync(sender, ParteDoArquivo.Capa);
    /// <summary>
    /// Each handler passes its own part to the shared ImprimirParteAsync.
    /// </summary>
    private async void CtxOnlyBody_Click(object sender, RoutedEventArgs e) => await ImprimirParteAsync(sender, ParteDoArquivo.Miolo);
    private async void CtxChosenPages_Click(object sender, RoutedEventArgs e) => await ImprimirParteAsync(sender, ParteDoArquivo.Escolhida);

    // Os arquivos que o menu aberto pegaria: a parte clicada é o ponto de partida, e se ela
    // está entre os selecionados o lote vale para todos os selecionados VISÍVEIS.
    private List<DocumentItem> AlvosDoMenu(object sender)
    {
        // A click that resolves to no item yields an empty list, and the caller then stops.
        var item = MenuItemTarget(sender);
        if (item == null)
            return [];
        // If the clicked file is selected, the batch is every selected file in VisibleItems order,
        // so hidden selected files are left out. For example, three files are selected, one is
        // filtered out and one of the others is clicked: the batch has two files.
        var escolhidos = SelectedItems().ToHashSet();
        return escolhidos.Contains(item)
            ? VisibleItems().Where(escolhidos.Contains).ToList()
            : [item];
    }

    private async Task ImprimirParteAsync(object sender, ParteDoArquivo parte)
    {
        var alvos = AlvosDoMenu(sender);
        if (alvos.Count == 0)
            return;
        // The print-permission gate runs before any filtering.
        if (!await PodeImprimirAsync(alvos))
            return;

        // A trava é por arquivo: o que já está na fila fica de fora.
        var emFila = alvos.Where(EmImpressao).ToList();
        alvos = alvos.Where(i => !EmImpressao(i)).ToList();
        if (alvos.Count == 0)
        {
            MessageBox.Show(this, emFila.Count == 1
                ? "Este arquivo está na fila agora. Espere ele sair para imprimir uma parte."
                : "Estes arquivos estão na fila agora. Espere eles saírem para imprimir uma parte.",
                "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Arquivos cujas páginas ainda não foram lidas ficam de fora.
        var semLeitura = alvos.Where(i => i.PageCount <= 0).ToList();
        alvos = alvos.Where(i => i.PageCount > 0).ToList();
        if (alvos.Count == 0)
        {
            MessageBox.Show(this, "O programa ainda não terminou de ler esses arquivos.",
                "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The dialog starts from the first file's settings. Cover uses the remembered colour
        // printer, body uses the mono printer, and chosen pages starts with no printer.
        var dlg = new PartPrintWindow(alvos, parte, alvos[0].Settings, _settings.CostTable, _usuarios.Rights.SeeCost, _usuarios.Rights,
            parte switch
            {
                ParteDoArquivo.Capa => _settings.SplitColorPrinter,
                ParteDoArquivo.Miolo => _settings.SplitMonoPrinter,
                _ => null,
            })
        { Owner = this };
        // Cancelling or closing the dialog returns before any file settings are changed.
        if (!dlg.ShowDialog().GetValueOrDefault())
            return;

        // The queue is checked again because a file may have entered it while the dialog was open.
        var escolhidos = dlg.Escolhidos().Where(i => !EmImpressao(i)).ToList();
        if (escolhidos.Count == 0)
            return;

        // The printer is remembered for next time only for cover and body.
        if (parte == ParteDoArquivo.Capa)
            _settings.SplitColorPrinter = dlg.Printer;
        else if (parte == ParteDoArquivo.Miolo)
            _settings.SplitMonoPrinter = dlg.Printer;

        // Settings are lent before confirmation so the warning and the figures describe what will
        // print.
        foreach (var item in escolhidos)
            EmprestarConfiguracao(item, dlg, parte);

        // Everything left out is counted: files unchecked in the dialog, unread files and queued
        // files. For example, 5 targets with 1 queued and 1 unread leave 3; picking 2 gives 3 − 2
        // + 1 + 1 = 3.
        var deFora = alvos.Count - escolhidos.Count + semLeitura.Count + emFila.Count;
        var parteNome = parte switch
        {
            ParteDoArquivo.Capa => "somente a capa",
            ParteDoArquivo.Miolo => "somente o miolo",
            _ => "as páginas escolhidas",
        };
        // When the batch is not printed, every lent configuration is rolled back.
        var impresso = ConfirmarEImprimir(escolhidos, deFora, true,
            escolhidos.Count == 1 ? "Imprimir " + parteNome + " deste arquivo?" : $"Imprimir {parteNome} de {escolhidos.Count} arquivos?");
        if (!impresso)
            DesfazerAvulsos();
    }

    // A escolha do diálogo passa para a configuração do arquivo e ele é re-estimado com ela,
    // para o aviso e as cifras falarem do que vai sair.
    private void EmprestarConfiguracao(DocumentItem item, PartPrintWindow dlg, ParteDoArquivo parte)
    {
        // A primeira vez guarda o que a lista tinha para o arquivo: o que a pessoa definiu
        // para ele ali. Empréstimos seguidos não trocam a guarda.
        _avulsoDeAntes.TryAdd(item, new ConfiguracaoGuardada(item.Settings.Clone(),
            item.DriverSettings, item.DriverSettingsPrinter, item.DriverSummary));

        // perfil is the file's own settings object, so the changes below act on the file directly;
        // the copy stored above keeps what it had before.
        var perfil = item.Settings;
        // Targets, range and parity are reset so that only the single segment below decides pages,
        // printer, colour and duplex.
        perfil.CopyTargets = null;
        perfil.Copies = dlg.Copies;
        // O intervalo escolhido vai para a faixa única abaixo; o do arquivo fica vazio.
        perfil.PageRange = "";
        perfil.Parity = PageParity.All;
        perfil.Segments =
        [
            new PrintSegment
            {
                Name = parte == ParteDoArquivo.Capa ? "Somente a capa"
                    : parte == ParteDoArquivo.Miolo ? "Somente o miolo"
                    : "Páginas " + dlg.Range,
                PageRange = dlg.Range,
                PrinterName = dlg.Printer,
                ColorMode = dlg.Cor,
                Duplex = dlg.Side,
                PaperSource = "",
                DriverSettings = dlg.DriverSettings,
                DriverSummary = dlg.DriverSummary,
                DriverPrinter = dlg.DriverPrinter,
            },
        ];
        // The file is re-estimated before the change is raised, so listeners see the new
        // estimates.
        _preparer.Reestimate(item);
        item.RaiseSettingsChanged();
    }

    // O lote não foi impresso: cada arquivo volta à configuração e ao driver que tinha.
    private void DesfazerAvulsos()
    {
        // With nothing lent, the panel refresh is skipped.
        if (_avulsoDeAntes.Count == 0)
            return;
        // Each file gets back its stored settings. Its driver is restored only when the stored
        // driver data is non-empty and it has a printer; otherwise the driver settings are
        // cleared.
        foreach (var (item, antes) in _avulsoDeAntes)
        {
            item.Settings = antes.Perfil;
            if (antes.Driver is { Length: > 0 } && antes.DriverImpressora != null)
                item.SetDriverSettings(antes.Driver, antes.DriverImpressora, antes.DriverResumo ?? "");
            else
                item.ClearDriverSettings();
            _preparer.Reestimate(item);
            item.RaiseSettingsChanged();
        }
        // Clearing the store lets the next lending record fresh originals.
        _avulsoDeAntes.Clear();
        // The panel, split view and totals are refreshed once, after every file is restored.
        RefreshPanelFacts();
        MontarDivisaoUI();
        UpdateTotals();
    }

    // ---------- trabalhos salvos ----------

    private void SaveSession_Click(object sender, RoutedEventArgs e)
    {
        // An empty list shows a message and never opens the save dialog.
        if (_items.Count == 0)
        {
            MessageBox.Show("A lista está vazia: não há nada para salvar.", "Salvar trabalho",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var arquivo = new SaveFileDialog
        {
            Title = "Salvar trabalho",
            Filter = FiltroSessao,
            DefaultExt = ".obtatec",
            AddExtension = true,
            FileName = NomeSugerido(),
        };
        if (Directory.Exists(_settings.LastSessionFolder))
            arquivo.InitialDirectory = _settings.LastSessionFolder;
        if (arquivo.ShowDialog(this) != true)
            return;

        try
        {
            // The last folder is remembered and the settings saved only after the save succeeds;
            // any exception lands in the error box.
            MontarSessao().Save(arquivo.FileName);
            _settings.LastSessionFolder = Path.GetDirectoryName(arquivo.FileName) ?? "";
            SettingsStore.Save(_settings);
            Lbl_Progress.Text = "Trabalho salvo: " + Path.GetFileName(arquivo.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Não consegui salvar o trabalho:\n\n" + ex.Message,
                "Salvar trabalho", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // O nome sugerido: o título do pedido, quando há um só; senão, a data e a hora.
    private string NomeSugerido()
    {
        // Null groups are ignored, and all items count here, not just the visible ones. The order
        // title is used only when exactly one order exists and its title is not blank; otherwise
        // the date and time are used.
        var pedidos = _items.Select(i => i.Group).Where(g => g != null).Distinct().ToList();
        var basico = pedidos.Count == 1 && !string.IsNullOrWhiteSpace(pedidos[0]!.Title)
            ? pedidos[0]!.Title
            : "ObtaTec " + DateTime.Now.ToString("dd-MM-yyyy HH'h'mm");
        // Characters not allowed in file names become spaces. For example, the title "Pedido 12/3"
        // becomes "Pedido 12 3" before trimming and adding ".obtatec".
        foreach (var errado in Path.GetInvalidFileNameChars())
            basico = basico.Replace(errado, ' ');
        return basico.Trim() + ".obtatec";
    }

    // Guarda o que o trabalho vale: cada pedido com sua ficha, pasta, notas e conferência,
    // as partes e, de cada arquivo, o caminho, a configuração, o driver e as impressões.
    private SessionFile MontarSessao()
    {
        var sessao = new SessionFile { VersaoDoPrograma = AppVersion.ToString(3) };
        var pedidos = new Dictionary<OrderGroup, SessionOrder>();
        // Only visible items are written to the session.
        foreach (var item in VisibleItems())
        {
            // Files without an order all share one "Arquivos soltos" group, created the first time
            // it is needed. Soltos marks that group by reference.
            var pedido = item.Group ?? (_loose ??= new OrderGroup("Arquivos soltos", "", null));
            // The dictionary writes each order once, in the order its first file appears.
            if (!pedidos.TryGetValue(pedido, out var guardado))
            {
                guardado = new SessionOrder
                {
                    Titulo = pedido.Title,
                    Pasta = pedido.FolderPath,
                    Ficha = pedido.Sheet?.SourcePath,
                    Soltos = ReferenceEquals(pedido, _loose),
                    Subtitulo = pedido.Subtitle,
                    LinhaDaFicha = pedido.SettingsLine,
                    Notas = pedido.Notes.ToList(),
                    Avisos = pedido.Alerts.ToList(),
                    Conferencia = pedido.ConferenceBadge,
                    ConferenciaDetalhe = pedido.ConferenceDetail,
                    ConferenciaAviso = pedido.ConferenceWarning,
                };
                pedidos[pedido] = guardado;
                sessao.Pedidos.Add(guardado);
            }

            // A real part is added once per part number, however many of its files follow.
            if (item.Part.IsReal && !guardado.Partes.Any(p => p.Numero == item.Part.Number))
                guardado.Partes.Add(new SessionPart
                {
                    Numero = item.Part.Number,
                    Titulo = item.Part.Title,
                    Pasta = item.Part.FolderPath,
                    Ficha = item.Part.Sheet?.SourcePath,
                    Aberta = item.Part.IsExpanded,
                });

            // Files that are not in a real part are saved with part number 0.
            guardado.Arquivos.Add(new SessionItem
            {
                Caminho = item.FilePath,
                Parte = item.Part.IsReal ? item.Part.Number : 0,
                Subpasta = item.Subfolder,
                Configuracao = item.Settings.Clone(),
                Pedido = item.OrderNumber,
                Cliente = item.CustomerName,
                PaginasDaFicha = item.ExpectedPages,
                RoteadoPor = item.RoutedBy,
                DaFicha = item.SheetChanges.ToList(),
                Driver = item.DriverSettings,
                DriverImpressora = item.DriverSettingsPrinter,
                DriverResumo = item.DriverSummary,
                VezesImpresso = item.PrintCount,
                ImpressoEm = item.PrintedAt,
            });
        }
        return sessao;
    }

    // "Abrir trabalho": escolhe o arquivo e passa a leitura adiante.
    private async void OpenSession_Click(object sender, RoutedEventArgs e)
    {
        var arquivo = new OpenFileDialog
        {
            Title = "Abrir trabalho",
            Filter = FiltroSessao,
        };
        if (Directory.Exists(_settings.LastSessionFolder))
            arquivo.InitialDirectory = _settings.LastSessionFolder;
        if (arquivo.ShowDialog(this) != true)
            return;
        // The actual reading of the file is done by AbrirSessaoAsync.
        await AbrirSessaoAsync(arquivo.FileName);
    }
}
