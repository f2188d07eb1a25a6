/*
 * Shows the installed version and loads the published version history once the window has loaded.
 * It also lets the user query the update feed on demand, with every result going to one shared
 * message line. When a newer version is found and the user answers yes, Novidade and QuerAtualizar
 * are set and the window closes with DialogResult true. "Fechar" sets DialogResult false. Both
 * buttons set DialogResult, which WPF allows only when the window is shown with ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;
using ObtaTec.Core.Updating;

namespace ObtaTec.App;

/// <summary>
/// A versão instalada, o histórico publicado ao lado do versao.json e o "procurar agora".
/// Quando acha versão nova e a pessoa quer, devolve <see cref="QuerAtualizar"/> e a <see cref="Novidade"/>.
/// </summary>
public sealed class VersionWindow : Window
{
    /// <summary>A pessoa pediu para instalar a versão achada.</summary>
    public bool QuerAtualizar { get; private set; }

    /// <summary>A versão nova achada na consulta; null se não achou.</summary>
    public UpdateInfo? Novidade { get; private set; }

    public VersionWindow(Version atual, string feedUrl)
    {
        Lic.Janela(this, "Versão do ObtaTec", 520);
        var painel = new StackPanel { Margin = new Thickness(24) };
        painel.Children.Add(Lic.Titulo("ObtaTec " + atual.ToString(3)));
        painel.Children.Add(Lic.Texto("Esta é a versão instalada neste computador.", 13));

        painel.Children.Add(Lic.Rotulo("HISTÓRICO DE VERSÕES"));
        var historico = new StackPanel();
        // Placeholder that the Loaded handler clears once the history arrives.
        historico.Children.Add(Lic.Texto("Carregando...", 12.5));
        painel.Children.Add(new ScrollViewer
        {
            Content = historico, MaxHeight = 300,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });

        var resposta = Lic.Erro();
        painel.Children.Add(resposta);

        var procurar = Lic.Botao("Procurar atualização agora", "PrimaryButton");
        procurar.Click += async (_, _) =>
        {
            // Disabled so queries cannot overlap. It is re-enabled only if the window is still
            // open when the answer comes.
            procurar.IsEnabled = false;
            Lic.MostrarErro(resposta, null);
            var consulta = await UpdateChecker.ConsultarAsync(feedUrl, atual);
            if (!IsVisible) return;   // fechada durante a consulta: DialogResult não pode mais ser dado
            procurar.IsEnabled = true;
            // Both a TemNova status and a non-null Info are required. TemNova without Info has no
            // case in the switch below and falls to the generic "Não consegui consultar" message.
            if (consulta.Status == FeedStatus.TemNova && consulta.Info is not null)
            {
                var sim = MessageBox.Show(this,
                    $"A versão {consulta.Info.Versao.ToString(3)} está disponível. Instalar agora?",
                    "Atualização", MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Novidade is recorded even when the user declines, so the caller can still see it
                // alongside QuerAtualizar false.
                Novidade = consulta.Info;
                QuerAtualizar = sim == MessageBoxResult.Yes;
                if (QuerAtualizar) DialogResult = true;
                else Lic.MostrarErro(resposta, $"A versão {consulta.Info.Versao.ToString(3)} fica para depois.");
                return;
            }
            // Each known status maps to its own message. Any other status, such as a failed
            // request, uses the default message plus the detail text.
            Lic.MostrarErro(resposta, consulta.Status switch
            {
                FeedStatus.Atualizado => "Você já está na versão mais nova.",
                FeedStatus.SemEndereco => "Este programa não está configurado para procurar atualizações.",
                FeedStatus.ArquivoInvalido => "O arquivo de atualização não pôde ser entendido" + Detalhe(consulta),
                _ => "Não consegui consultar o endereço de atualização" + Detalhe(consulta),
            });
        };
        var fechar = Lic.Botao("Fechar", null, (_, _) => DialogResult = false);
        fechar.IsCancel = true;
        painel.Children.Add(Lic.Rodape(procurar, fechar));
        Content = painel;

        // The history is fetched after the window is shown so it opens immediately. Clear removes
        // the "Carregando..." placeholder before the results or the unavailable message are added.
        Loaded += async (_, _) =>
        {
            var versoes = await UpdateChecker.HistoryAsync(feedUrl);
            historico.Children.Clear();
            if (versoes.Count == 0)
                historico.Children.Add(Lic.Texto("O histórico não está disponível agora.", 12.5));
            foreach (var v in versoes)
            {
                // Builds a header such as "1.2.3  ·  <date>  ·  obrigatória". The date part is
                // left out when DataBr is empty, and the last part when the version is not
                // mandatory.
                var cabeca = AccountWindow.Valor(v.VersaoCurta + (v.DataBr.Length > 0 ? "  ·  " + v.DataBr : "")
                                                 + (v.Obrigatoria ? "  ·  obrigatória" : ""));
                cabeca.Margin = new Thickness(0, 6, 0, 2);
                historico.Children.Add(cabeca);
                if (!string.IsNullOrWhiteSpace(v.Notas))
                    historico.Children.Add(Lic.Texto(v.Notas!, 12.5));
            }
        };
    }

    /// <summary>
    /// Returns " (detail)." or just ".", so the message always ends with a period.
    /// </summary>
    private static string Detalhe(FeedResult r) =>
        string.IsNullOrWhiteSpace(r.Detalhe) ? "." : " (" + r.Detalhe + ").";
}
