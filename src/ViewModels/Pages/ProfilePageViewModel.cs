/*
 * Backs the launcher's profile page: it shows the signed-in player's site profile, a skin preview
 * and a news list. A task-pool job first shows any cached profile, then asks the site service for
 * fresh data, then loads news unless the session turned out to be expired. Each fresh profile goes
 * through ApplyProfile into the bound text properties and is written back to storage under a key
 * made from the lower-cased user name. An expired-session reply from either the profile fetch or a
 * skin upload clears stored user and profile data and resets navigation to the login page.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using Gml.Client;
using Gml.Client.Interfaces;
using Gml.Dto.Messages;
using Gml.Dto.News;
using Gml.Dto.User;
using Gml.Launcher.Core.Exceptions;
using Gml.Launcher.Core.Services;
using Gml.Launcher.Models;
using Sentry;
using Gml.Launcher.ViewModels.Base;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;

namespace Gml.Launcher.ViewModels.Pages
{
    public class ProfilePageViewModel : PageViewModelBase
    {
        private readonly IGmlClientManager _manager;
        private readonly IBackendChecker _backendChecker;
        private readonly SiteProfileService _siteProfileService;
        private readonly IStorageService _storageService;
        public MainWindowViewModel MainViewModel { get; }
        [Reactive] public string TextureUrl { get; set; } = string.Empty;
        [Reactive] public ILauncherUser LauncherUser { get; set; } = null!;
        
        /// <summary>
        /// True once a profile from cache or network has been applied, and reset on session expiry;
        /// LoadProfileAsync reads it to choose between "showing saved data" and "unavailable"
        /// wording when a refresh fails.
        /// </summary>
        private bool _hasCachedProfile;
        /// <summary>
        /// One-way flag: once set, ExpireSessionAsync does nothing more and LoadData skips loading
        /// news.
        /// </summary>
        private bool _authenticationExpired;
        [Reactive] public ObservableCollection<NewsReadDto> News { get; set; } = new();
        [Reactive] public string UserName { get; set; } = string.Empty;
        [Reactive] public string BalanceText { get; set; } = "-";
        [Reactive] public string PlaytimeText { get; set; } = "-";
        [Reactive] public string StatusText { get; set; } = "-";
        [Reactive] public string RoleText { get; set; } = "Игрок";
        [Reactive] public string UserIdText { get; set; } = "-";
        [Reactive] public string RegisteredText { get; set; } = "-";
        [Reactive] public string LastLoginText { get; set; } = "-";
        [Reactive] public string SkinActionText { get; set; } = "Загрузить скин";
        [Reactive] public string ProfileStatus { get; set; } = "Загружаем данные аккаунта…";
        [Reactive] public string LastSyncedText { get; set; } = string.Empty;
        [Reactive] public bool HasProfileData { get; set; }
        [Reactive] public bool HasSkin { get; set; }
        [Reactive] public bool IsLoadingProfile { get; set; } = true;
        [Reactive] public bool IsUploadingSkin { get; set; }
        public string Title => LocalizationService.GetString("DefaultPageTitle");
        public ICommand RefreshCommand { get; }

        /// <summary>
        /// Each optional service comes from the argument, then the Splat locator; a missing storage
        /// service or backend checker throws, while the site profile service falls back to a new
        /// instance. The screen must be a MainWindowViewModel or the cast throws.
        /// </summary>
        internal ProfilePageViewModel(IScreen screen, ILauncherUser launcherUser, IGmlClientManager manager,
            ILocalizationService? localizationService = null, IBackendChecker? backendChecker = null,
            SiteProfileService? siteProfileService = null, IStorageService? storageService = null) : base(screen, localizationService)
        {
            LauncherUser = launcherUser ?? throw new ArgumentNullException(nameof(launcherUser));
            UserName = launcherUser.Name;
            TextureUrl = launcherUser.TextureUrl ?? string.Empty;
            MainViewModel = (MainWindowViewModel)screen;
            _storageService = storageService ?? Locator.Current.GetService<IStorageService>() ?? throw new ServiceNotFoundException(typeof (IStorageService));
            RefreshCommand = ReactiveCommand.CreateFromTask(LoadProfileAsync);
            
            _manager = manager;
            _backendChecker = backendChecker ?? Locator.Current.GetService<IBackendChecker>() ?? throw new ServiceNotFoundException(typeof(IBackendChecker));
            _siteProfileService = siteProfileService ?? Locator.Current.GetService<SiteProfileService>() ?? new SiteProfileService(null);
            // Loading runs on the task pool so the constructor returns before any storage or
            // network call finishes.
            RxApp.TaskpoolScheduler.Schedule(LoadData);
        }

        /// <summary>
        /// The order matters: the cached profile fills the page first so the network refresh can
        /// tell whether saved data is already shown, and news is skipped after expiry because the
        /// page has already been replaced by the login page.
        /// </summary>
        private async void LoadData()
        {
            await LoadCachedProfileAsync();
            await LoadProfileAsync();
            if (!_authenticationExpired)
            {
                await LoadNews();
            }
        }

        private async Task LoadCachedProfileAsync()
        {
            try
            {
                var cached = await _storageService.GetAsync<SiteProfile>(ProfileCacheKey());
                // The name check guards against a cached entry for another account; it ignores
                // case, as the lower-cased cache key does.
                if (cached != null && string.Equals(cached.Name, LauncherUser.Name, StringComparison.OrdinalIgnoreCase))
                {
                    ApplyProfile(cached, fromCache: true);
                    _hasCachedProfile = true;
                }
            }
            catch (Exception)
            {
                // Cache is an optional comfort layer; invalid cache must not block launcher.
            }
        }

        private async Task SaveCachedProfileAsync(SiteProfile profile)
        {
            try
            {
                await _storageService.SetAsync(ProfileCacheKey(), profile);
            }
            catch (Exception)
            {
                // Cache write can fail on full disk/locked file; profile is still in memory.
            }
        }

        private string ProfileCacheKey()
        {
            return "SiteProfile:" + LauncherUser.Name.ToLowerInvariant();
        }

        private async Task LoadProfileAsync()
        {
            // Captured before the fetch so the failure messages reflect what was on screen when
            // the refresh began.
            var hadCachedProfile = _hasCachedProfile;
            IsLoadingProfile = true;
            ProfileStatus = hadCachedProfile ? "Обновляем данные…" : "Загружаем данные аккаунта…";
            try
            {
                var response = await _siteProfileService.GetProfileAsync(LauncherUser.AccessToken);
                if (response?.AuthenticationExpired == true)
                {
                    // The finally block still clears IsLoadingProfile after this early return.
                    await ExpireSessionAsync();
                    return;
                }
                if (response is { Ok: true, User: not null })
                {
                    ApplyProfile(response.User);
                    _hasCachedProfile = true;
                    await SaveCachedProfileAsync(response.User);
                }
                else if (hadCachedProfile)
                {
                    ProfileStatus = "Нет связи · показаны сохранённые данные";
                    LastSyncedText = "из кэша";
                }
                else
                {
                    ProfileStatus = response?.Message ?? "Данные профиля сайта недоступны";
                    // Without site data or a known skin, the preview falls back to the skin lookup
                    // below.
                    if (!HasSkin)
                    {
                        await LoadGmlTextureAsync();
                    }
                }
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
                ProfileStatus = hadCachedProfile
                    ? "Нет связи · показаны сохранённые данные"
                    : "Данные профиля сайта временно недоступны";
            }
            finally
            {
                IsLoadingProfile = false;
            }
        }

        private async Task ExpireSessionAsync()
        {
            if (_authenticationExpired)
            {
                return;
            }
            _authenticationExpired = true;
            _hasCachedProfile = false;
            // Writing null overwrites the stored user and this user's cached profile, so the next
            // start does not reuse them.
            await _storageService.SetAsync<GmlCore.Interfaces.User.IUser?>("UserInfo", null);
            await _storageService.SetAsync<SiteProfile?>(ProfileCacheKey(), null);
            // NavigateAndReset clears the navigation stack, so the user cannot go back to this
            // page; it runs on the UI thread because this method may be reached from the task
            // pool.
            await Dispatcher.UIThread.InvokeAsync(() => MainViewModel.Router.NavigateAndReset.Execute(new LoginPageViewModel(MainViewModel, MainViewModel.OnClosed)));
        }

        private void ApplyProfile(SiteProfile profile, bool fromCache = false)
        {
            HasProfileData = true;
            HasSkin = profile.HasSkin;
            UserName = string.IsNullOrWhiteSpace(profile.Name) ? LauncherUser.Name : profile.Name;
            BalanceText = FormatBalance(profile.Balance);
            PlaytimeText = FormatPlaytime(profile.Playtime);
            RoleText = string.IsNullOrWhiteSpace(profile.RoleLabel) ? "Игрок" : profile.RoleLabel!;
            // A trimmed, lower-cased role of admin, moderator or helper, or a blank rank, shows
            // the role label; otherwise the rank is shown. For example, role " Admin " becomes
            // "admin" and picks RoleText, while a null role with rank "VIP" shows "VIP".
            StatusText = profile.Role?.Trim().ToLowerInvariant() is "admin" or "moderator" or "helper" || string.IsNullOrWhiteSpace(profile.Rank)
                ? RoleText
                : profile.Rank!;
            UserIdText = ShortUuid(profile.Uuid);
            RegisteredText = FormatDate(profile.RegisteredAt);
            LastLoginText = FormatDate(profile.LastLogin);
            SkinActionText = profile.HasSkin ? "Сменить скин" : "Загрузить скин";
            ProfileStatus = fromCache ? "Показаны сохранённые данные" : "Данные аккаунта обновлены";
            LastSyncedText = fromCache
                ? "из кэша"
                : "обновлено " + MoscowTimeFormatter.Format(DateTimeOffset.UtcNow, "HH:mm") + " МСК";
            // A blank skin URL leaves TextureUrl as it was, so an earlier preview stays visible.
            if (!string.IsNullOrWhiteSpace(profile.SkinUrl))
            {
                TextureUrl = WithCacheBuster(profile.SkinUrl);
            }
        }

        private async Task LoadGmlTextureAsync()
        {
            try
            {
                // The timestamp query makes each check a distinct URL, so a cached reply is not
                // reused.
                var siteSkinUrl = $"https://lorrino.example/launcher-skin/{Uri.EscapeDataString(LauncherUser.Name)}?v={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
                if (await SiteSkinExists(siteSkinUrl))
                {
                    TextureUrl = siteSkinUrl;
                    HasSkin = true;
                    return;
                }

                var textures = await _manager.GetTexturesByName(LauncherUser.Name);
                // If the lookup returns null, TextureUrl and HasSkin stay unchanged.
                if (textures != null)
                {
                    TextureUrl = textures.FullSkinUrl ?? string.Empty;
                    HasSkin = !string.IsNullOrWhiteSpace(TextureUrl);
                }
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
                // Skin fallback is best-effort only.
            }
        }

        public async Task UploadSkinAsync(string filePath)
        {
            // Returns at once while an upload is in progress, so repeated triggers start only one
            // request.
            if (IsUploadingSkin)
            {
                return;
            }

            IsUploadingSkin = true;
            try
            {
                var response = await _siteProfileService.UploadSkinAsync(LauncherUser.AccessToken, filePath);
                if (response?.AuthenticationExpired == true)
                {
                    await ExpireSessionAsync();
                    return;
                }
                if (response is { Ok: true, User: not null })
                {
                    // A successful upload reuses the profile path: it refreshes every text field
                    // and the cache, and re-stamps the skin URL so the new image is fetched.
                    ApplyProfile(response.User);
                    await SaveCachedProfileAsync(response.User);
                    ShowSuccess("Success", "Скин обновлён - он уже виден в лаунчере и игре.");
                }
                else
                {
                    ShowError("Error", response?.Message ?? "Не удалось загрузить скин. Попробуйте ещё раз.");
                }
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
                ShowError("Error", "Не удалось загрузить скин. Попробуйте ещё раз.");
            }
            finally
            {
                IsUploadingSkin = false;
            }
        }

        private static string FormatBalance(decimal balance)
        {
            // Formats with two decimals in ru-RU style, for example 1234.5 gives "1 234,50"
            // followed by the ruble sign.
            return balance.ToString("N2", CultureInfo.GetCultureInfo("ru-RU")) + " ₽";
        }

        /// <summary>
        /// Zero or negative hours give "0 ч"; 5 gives "5 ч"; 48 gives days 2 and rest 0, so "2 дн";
        /// 50 gives days 2 and rest 2, so "2 дн 2 ч".
        /// </summary>
        private static string FormatPlaytime(int hours)
        {
            if (hours <= 0) return "0 ч";
            if (hours < 24) return hours.ToString("N0", CultureInfo.GetCultureInfo("ru-RU")) + " ч";
            var days = hours / 24;
            var rest = hours % 24;
            return rest == 0
                ? days.ToString("N0", CultureInfo.GetCultureInfo("ru-RU")) + " дн"
                : $"{days} дн {rest} ч";
        }

        private static string FormatDate(string? value)
        {
            return MoscowTimeFormatter.FormatDate(value);
        }

        private static string ShortUuid(string? uuid)
        {
            if (string.IsNullOrWhiteSpace(uuid)) return "-";
            // Keeps the first eight characters, upper-cased; "abcdef12-3456-..." becomes
            // "ABCDEF12", and a shorter value is only upper-cased.
            return uuid.Length <= 8 ? uuid.ToUpperInvariant() : uuid[..8].ToUpperInvariant();
        }

        private static string WithCacheBuster(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return url;
            // Adds the version parameter with '&' if the URL already has a query, otherwise with
            // '?', so "a.png?x=1" becomes "a.png?x=1&v=<seconds>".
            var separator = url.Contains('?') ? '&' : '?';
            return $"{url}{separator}v={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        }

        /// <summary>
        /// Returns true only for a success status with a PNG content type; a timeout after five
        /// seconds or any other exception counts as absent.
        /// </summary>
        private static async Task<bool> SiteSkinExists(string url)
        {
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                client.DefaultRequestHeaders.UserAgent.ParseAdd("LorriNo-Launcher/1.2");
                // ResponseHeadersRead lets the check finish once headers arrive, without
                // downloading the image body.
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                return response.IsSuccessStatusCode && response.Content.Headers.ContentType?.MediaType == "image/png";
            }
            catch
            {
                return false;
            }
        }

        private async Task LoadNews()
        {
            try
            {
                // When the backend is offline, no request is made and one localized placeholder
                // item is shown instead.
                if (_backendChecker.IsOffline)
                {
                    News = CreateEmptyNews("NewsOffline", "NewsOffline");
                    return;
                }

                var response = await _manager.GetNews();
                // Only an empty list gets the "no news" placeholder; null data yields an empty
                // collection with no placeholder.
                if (response.Data is { Count: 0 })
                {
                    News = CreateEmptyNews("NewsEmptyTitle", "NewsEmptyContent");
                    return;
                }
                News = new ObservableCollection<NewsReadDto>(response.Data?.ToList() ?? new List<NewsReadDto>());
            }
            catch (Exception e)
            {
                // On failure News keeps its previous contents.
                SentrySdk.CaptureException(e);
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Builds a one-item list whose title and body are localized from the given keys, with the
        /// body wrapped in a centered HTML block and no date.
        /// </summary>
        private ObservableCollection<NewsReadDto> CreateEmptyNews(string title, string content) =>
            new ObservableCollection<NewsReadDto>
            {
                new NewsReadDto { Title = LocalizationService.GetString(title), Content = "<div style='text-align: center; margin-top: 100 px; margin-bottom: 100 px;'>" + LocalizationService.GetString(content) + "</div>", Date = null, Type = GmlCore.Interfaces.Enums.NewsListenerType.GmlClientInfo },
            };
    }
}
