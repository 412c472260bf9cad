using FmKits.Localizacao;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZenvoTra.Models;
using ZenvoTra.Services;

namespace ZenvoTra.Views;

/// <summary>
/// Painel "Mapear": le (so le) BepInEx/config/FMZenvoTra/mapping.json do jogo e mostra onde cada estadio
/// esta atribuido + o estadio padrao. Alterar o padrao ja sobe pro jogo na hora.
/// A logica de reescrita mora no StadiumInstaller.
/// </summary>
public partial class MappingView : UserControl
{
    private string gamePath = "";
    private Func<IReadOnlyList<Stadium>> catalog = () => Array.Empty<Stadium>();
    private bool loading;

    public event Action<Stadium>? EditRequested;
    public event Action? SettingsRequested;

    public sealed record Row(string Id, string Name, string? Image, IReadOnlyList<ClubInfo> Clubs, bool IsDefault, Stadium? Catalog)
    {
        public bool HasClubs => Clubs.Count > 0;
        public bool NoClubs => Clubs.Count == 0;
        public bool CanEdit => Catalog != null;
    }

    /// <summary>Escolha do padrao: <c>Id == ""</c> e o "nenhum, o jogo escolhe pela lista".</summary>
    public sealed record DefaultOption(string Id, string Name)
    {
        /// <summary>
        /// The combo shows options through ToString.
        /// </summary>
        public override string ToString() => Name;
    }

    public MappingView() => InitializeComponent();

    /// <summary>Chamado ao abrir o painel. <paramref name="stadiums"/> fornece o catalogo
    /// atual, consultado a cada recarga.</summary>
    public async Task ShowAsync(string gamePath, Func<IReadOnlyList<Stadium>> stadiums)
    {
        this.gamePath = gamePath;
        this.catalog = stadiums;
        await LoadAsync();
    }

    private async Task LoadAsync(string? notice = null)
    {
        var problem = GameFolder.Validate(gamePath);
        NoGamePanel.Visibility = problem == null ? Visibility.Collapsed : Visibility.Visible;
        MainContent.Visibility = problem == null ? Visibility.Visible : Visibility.Collapsed;
        NoGameText.Text = problem ?? "";
        ShowNotice(notice);
        if (problem != null) return;

        // Read on a worker thread through a local copy; the UI is only touched again after the
        // await.
        var game = gamePath;
        MappingOverview? overview = null;
        Dictionary<int, ClubInfo> names = new();
        string? error = null;
        await Task.Run(() =>
        {
            try
            {
                var read = StadiumInstaller.ReadOverview(game);
                // Nomes reais dos clubes pros IDs atribuidos que vierem;
                // o que nao achar vira "Clube <id>" pra nunca sumir a linha.
                names = read.Stadiums.SelectMany(s => s.Clubs).Distinct()
                    .ToDictionary(id => id, id => ClubDirectory.Find(game, id) ?? new ClubInfo(id, Loc.T("detail.clubById", id), "", ""));
                overview = read;
            }
            catch (MappingException e) { error = e.Message; }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
            {
                AppLog.Write("mapping/read", e);
                error = e.Message;
            }
        });

        // Overview stays null only when a caught exception set error; any other exception
        // propagates out of LoadAsync.
        if (overview == null)
        {
            Rows.ItemsSource = null;
            DefaultPicker.ItemsSource = null;
            ShowNotice(error);
            return;
        }

        // Nome/imagem vem do catalogo em memoria; sem entrada correspondente fica o
        // nome lido do jogo.
        var known = catalog().ToDictionary(s => s.Id);
        var rows = overview.Stadiums.Select(s =>
        {
            known.TryGetValue(s.Stadium.Id, out var cat);
            // names[id] can't miss because names was built from every club in this same overview.
            return new Row(s.Stadium.Id, cat?.Name ?? s.Stadium.Name, cat?.Image,
                s.Clubs.Select(id => names[id]).OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
                s.Stadium.Id == overview.Default, cat);
        }).ToList();
        Rows.ItemsSource = rows;
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        CountText.Text = rows.Count.ToString();

        var options = new List<DefaultOption> { new("", Loc.T("mapping.defaultGame")) };
        options.AddRange(rows.Select(x => new DefaultOption(x.Id, x.Name)));
        // Padrao apontando pra um estadio que foi desinstalado: mostra com o id cru pra
        // poder reescolher em vez de o combo exibir em branco.
        if (overview.Default.Length > 0 && rows.All(x => x.Id != overview.Default))
            options.Add(new DefaultOption(overview.Default, Loc.T("mapping.missing", overview.Default)));
        // Setting ItemsSource and SelectedItem fires Default_Changed; the flag stops that from
        // writing the same default back to the game.
        loading = true;
        DefaultPicker.ItemsSource = options;
        // Never throws: an empty Default matches the first option, an installed one matches its
        // row, and any other gets the "missing" entry added above.
        DefaultPicker.SelectedItem = options.First(x => x.Id == overview.Default);
        loading = false;
    }

    private void ShowNotice(string? text)
    {
        NoticeText.Text = text ?? "";
        NoticeBar.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task SaveAsync(Action<StadiumInstaller, string> edit)
    {
        // The path is copied before Task.Run so a ShowAsync for another folder can't change it
        // mid-save.
        var game = gamePath;
        // Disables the panel so no second edit starts while this one runs; finally re-enables it
        // even on error.
        IsEnabled = false;
        string notice;
        try
        {
            await Task.Run(() => edit(new StadiumInstaller(), game));
            notice = Loc.T("detail.mappingSaved");
        }
        catch (Exception e) when (e is InstallException or MappingException) { notice = e.Message; }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            AppLog.Write("mapping/save", e);
            notice = Loc.T("detail.ioError", e.Message);
        }
        finally { IsEnabled = true; }
        // Always reloads, success or failure, so the list shows what the file really holds, with
        // the notice on top.
        await LoadAsync(notice);
    }

    private async void Default_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Reescrever so quando o usuario escolhe: LoadAsync tambem mexe no SelectedItem.
        if (loading || DefaultPicker.SelectedItem is not DefaultOption pick) return;
        await SaveAsync((installer, game) => installer.SetDefault(game, pick.Id));
    }

    private async void Edit_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // So estadios do catalogo da para editar; os baixados fora do catalogo ficam sem editar aqui.
        if (((FrameworkElement)sender).Tag is Row { Catalog: { } stadium })
        {
            EditRequested?.Invoke(stadium);
            // Reloads once the EditRequested handlers return, picking up any change they wrote.
            await LoadAsync();
        }
    }

    private async void Refresh_Click(object sender, System.Windows.RoutedEventArgs e) => await LoadAsync();
    private void Settings_Click(object sender, System.Windows.RoutedEventArgs e) => SettingsRequested?.Invoke();
}
