/*
 * Offers a found update. It shows the installed and new versions to three parts, a notice when the
 * update is mandatory, and any release notes. "Baixar e instalar" downloads the installer through
 * UpdateChecker while filling the progress bar, runs it, sets Atualizando and closes. The single
 * cancellation source is shared by the click handler, the "Agora não" button and the Closed event,
 * so closing the window in any way cancels a running download. The caller reads Atualizando after
 * the window has closed.
 */
using System.Windows;
using System.Windows.Controls;
using ObtaTec.Core.Updating;

namespace ObtaTec.App;

/// <summary>
/// Versão nova: mostra as notas, baixa o instalador com o andamento, confere e abre.
/// <see cref="Atualizando"/> diz ao chamador que o instalador abriu e o programa deve fechar.
/// </summary>
public sealed class UpdateWindow : Window
{
    /// <summary>O instalador foi aberto: o programa precisa fechar para ele trabalhar.</summary>
    public bool Atualizando { get; private set; }

    /// <summary>
    /// Null until the first install click, and replaced by a new source on each retry.
    /// </summary>
    private CancellationTokenSource? _baixando;

    public UpdateWindow(UpdateInfo info, Version atual)
    {
        Lic.Janela(this, "Atualização do ObtaTec", 520);
        var painel = new StackPanel { Margin = new Thickness(24) };
        painel.Children.Add(Lic.Titulo("Versão " + info.Versao.ToString(3) + " disponível"));
        painel.Children.Add(Lic.Texto("Você tem a versão " + atual.ToString(3) + ".", 13));
        if (info.Obrigatoria)
            painel.Children.Add(Lic.Texto("Esta atualização é obrigatória.", 13, Lic.Ambar));
        if (!string.IsNullOrWhiteSpace(info.Notas))
        {
            painel.Children.Add(Lic.Rotulo("O QUE MUDOU"));
            painel.Children.Add(new ScrollViewer
            {
                Content = Lic.Texto(info.Notas!, 12.5), MaxHeight = 260,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            });
        }

        var barra = new ProgressBar { Height = 8, Maximum = 100, Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
        painel.Children.Add(barra);
        var erro = Lic.Erro();
        painel.Children.Add(erro);

        // Any download in flight is cancelled before the window closes.
        var depois = Lic.Botao("Agora não", null, (_, _) => { _baixando?.Cancel(); Close(); });
        depois.IsCancel = true;
        var instalar = Lic.Botao("Baixar e instalar", "PrimaryButton");
        instalar.Click += async (_, _) =>
        {
            // Disabling the button stops a second download from starting while one runs. It is
            // re-enabled only after a failure.
            instalar.IsEnabled = false;
            Lic.MostrarErro(erro, null);
            barra.Value = 0;
            barra.Visibility = Visibility.Visible;
            _baixando = new CancellationTokenSource();
            try
            {
                // A Progress created here hands its callbacks back to the UI thread, which lets
                // the bar be set inside the callback. The values are expected on the bar's 0–100
                // scale.
                var setup = await UpdateChecker.DownloadAsync(info, new Progress<double>(p => barra.Value = p), _baixando.Token);
                // Catches a cancellation that arrived after the download finished, so the
                // installer is not run once the window is closing.
                _baixando.Token.ThrowIfCancellationRequested();
                UpdateChecker.RunInstaller(setup);
                Atualizando = true;
                Close();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other failure shows its message, hides the bar and re-enables the button so
                // the download can be retried.
                Lic.MostrarErro(erro, "Não consegui atualizar: " + ex.Message);
                barra.Visibility = Visibility.Collapsed;
                instalar.IsEnabled = true;
            }
        };
        painel.Children.Add(Lic.Rodape(depois, instalar));
        Content = painel;

        // Covers closing from the title bar, which bypasses the "Agora não" handler.
        Closed += (_, _) => _baixando?.Cancel();
    }
}
