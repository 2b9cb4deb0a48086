/*
 * Signs users in to the clinic app through the server API and, when the server fails or is
 * unreachable, against local accounts: first the local user database, then admin credentials kept
 * in credential storage. Online login is first bound to the stored clinic id, then retried unbound
 * to learn whether the account belongs to another clinic, and each accepted identity is checked by
 * MatchesLocalClinicAsync before it becomes current. The current user sits behind a property whose
 * setter normalizes the role, picks the owner workspace and publishes the view to
 * CurrentUserContext and RoleAccess, so every assignment to _currentUser has side effects. Token
 * writes are grouped in CredentialSession changes, and RefreshTokenAsync captures a generation so
 * that a refresh finishing after logout or an account change cannot commit its pair. Validation
 * and revalidation can log the session out when the account is disabled or tied to a different
 * clinic.
 */
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Security;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;

namespace ClinicManager.Services;

public partial class AuthService : IAuthService
{
    private readonly IApiClient _apiClient;
    private readonly ICredentialStorage _credentialStorage;
    private readonly IUserService _userService;
    /// <summary>
    /// Optional; when null, PropagateClinicId does not pass the clinic id on, because of the
    /// null-conditional call.
    /// </summary>
    private readonly IOfflineFirstService? _offlineFirst;
    /// <summary>
    /// Starts as "admin" and is changed only by SetWorkspace, which also persists it under
    /// "owner_workspace".
    /// </summary>
    public string Workspace { get; private set; } = "admin";

    /// <summary>
    /// Returns false unless the current user is a license owner. The database check for "therapist"
    /// runs only when a context factory was injected. Other workspace names go straight to
    /// OwnerWorkspace.View.
    /// </summary>
    public bool SwitchWorkspace(string workspace)
    {
        if (_currentUserBacking is not { IsLicenseOwner: true }) return false;
        // The therapist workspace requires a current, active, non-deleted therapist linked to this user.
        if (workspace == "therapist" && _dbFactory is not null)
        {
            using var ctx = _dbFactory.CreateDbContext();
            // IgnoreQueryFilters makes filtered rows visible, so the explicit IsDeleted and
            // IsActive conditions decide. The therapist must match the user's RefId and must also
            // point back at this user's Id.
            var hasCurrentTherapist = ctx.Therapists.IgnoreQueryFilters().AsNoTracking()
                .Any(t => t.Id == _currentUserBacking.RefId && t.UserId == _currentUserBacking.Id
                          && !t.IsDeleted && t.IsActive);
            if (!hasCurrentTherapist) return false;
        }
        // The workspace is persisted before the view is published, so the context and RoleAccess
        // sections match the workspace that was just stored.
        var active = OwnerWorkspace.View(_currentUserBacking, workspace);
        SetWorkspace(workspace);
        if (_currentUserContext is not null) _currentUserContext.Current = active;
        RoleAccess.SetCurrentUserSections(active.AllowedSections);
        return true;
    }

    private readonly CurrentUserContext? _currentUserContext;
    private readonly ILogger<AuthService>? _logger;
    private readonly IDbContextFactory<ClinicDbContext>? _dbFactory;
    /// <summary>
    /// Read directly by SwitchWorkspace so that it skips the setter's side effects.
    /// </summary>
    private User? _currentUserBacking;
    /// <summary>
    /// Every assignment also re-derives the workspace. For example, a license owner with RefId 5
    /// and a manager role keeps the current Workspace, such as "therapist", while a user with RefId
    /// 0 or a non-manager role is forced to "admin". Assigning null clears the context user and the
    /// allowed sections. The role is normalized in place on the object that is passed in.
    /// </summary>
    private User? _currentUser
    {
        get => _currentUserBacking;
        set
        {
            if (value is not null)
                value.Role = RoleAccess.NormalizeRole(value.Role);
            _currentUserBacking = value;
            var workspace = value is { IsLicenseOwner: true, RefId: > 0 } && RoleAccess.IsManagerRole(value.Role)
                ? Workspace
                : "admin";
            SetWorkspace(workspace);
            if (_currentUserContext is not null)
                _currentUserContext.Current = value is null ? null : OwnerWorkspace.View(value, Workspace);
            RoleAccess.SetCurrentUserSections(value?.AllowedSections);
        }
    }

    /// <summary>
    /// Returns early only when both the in-memory and the stored value already equal the target.
    /// Otherwise the stored value and the field are updated together inside one CredentialSession
    /// change.
    /// </summary>
    private void SetWorkspace(string workspace)
    {
        if (Workspace == workspace && _credentialStorage.GetValue("owner_workspace") == workspace) return;
        ClinicManager.Core.Security.CredentialSession.Change(_credentialStorage, () =>
        {
            _credentialStorage.StoreValue("owner_workspace", workspace);
            Workspace = workspace;
        });
    }

    /// <summary>
    /// Only the first three dependencies are required. Without a dbFactory, the therapist check and
    /// the local-user clinic check are skipped, and without a logger nothing is logged.
    /// </summary>
    public AuthService(IApiClient apiClient, ICredentialStorage credentialStorage, IUserService userService,
        IOfflineFirstService? offlineFirst = null, CurrentUserContext? currentUserContext = null,
        ILogger<AuthService>? logger = null, IDbContextFactory<ClinicDbContext>? dbFactory = null)
    {
        _apiClient = apiClient;
        _credentialStorage = credentialStorage;
        _userService = userService;
        _offlineFirst = offlineFirst;
        _currentUserContext = currentUserContext;
        _logger = logger;
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Null, zero and negative ids are ignored. A failure to mark the workspace active is only
    /// logged, so it does not abort the login that called this.
    /// </summary>
    private void PropagateClinicId(int? clinicId)
    {
        if (clinicId.HasValue && clinicId.Value > 0)
        {
            _credentialStorage.StoreValue("clinic_id", clinicId.Value.ToString());
            _offlineFirst?.SetClinicId(clinicId.Value);
            try { ClinicManager.Data.ClinicWorkspace.MarkActive(clinicId.Value); }
            catch (Exception ex) { _logger?.LogWarning(ex, "Could not record the active clinic workspace"); }
        }
    }

    private int? GetStoredClinicId()
    {
        // A missing, non-numeric, zero or negative stored value reads as null.
        return int.TryParse(_credentialStorage.GetValue("clinic_id"), out var id) && id > 0 ? id : null;
    }

    /// <summary>
    /// True when the clinic an account belongs to matches the clinic this installation's data belongs to.
    /// A stored clinic id that differs refuses it; otherwise the clinic ids found among the local users
    /// decide. Local users of more than one clinic, or a failure to read them, refuse the session.
    /// Without any local clinic binding the account is accepted.
    /// </summary>
    private async Task<bool> MatchesLocalClinicAsync(int? incomingClinicId)
    {
        // Refuses here only when both ids are known and differ; a null incoming id passes this
        // step.
        var storedClinicId = GetStoredClinicId();
        if (storedClinicId.HasValue && incomingClinicId.HasValue && storedClinicId != incomingClinicId)
            return false;
        // Without a database factory, the decision rests on the stored clinic id alone.
        if (_dbFactory is null)
            return true;

        try
        {
            using var ctx = _dbFactory.CreateDbContext();
            // Take(2) is enough to tell "one clinic" from "several" without reading every user.
            // Users only in clinic 3 give [3], so incoming 3 is accepted and 4 is refused. Users
            // in clinics 3 and 7 give two ids and are refused whatever comes in. An incoming null
            // is refused whenever any local id exists.
            var localClinicIds = await ctx.Users.AsNoTracking()
                .Where(u => u.ClinicId != null)
                .Select(u => u.ClinicId)
                .Distinct()
                .Take(2)
                .ToListAsync();
            if (localClinicIds.Count > 0)
                return localClinicIds.Count == 1 && localClinicIds[0] == incomingClinicId;
            return true;
        }
        catch (Exception ex)
        {
            // A read failure refuses the account instead of accepting it.
            _logger?.LogError(ex, "Could not validate the clinic binding of local data");
            return false;
        }
    }

    /// <summary>
    /// SwitchToClinicId carries the account's clinic so the caller can offer to open that clinic's
    /// data. The message depends on whether that clinic is known.
    /// </summary>
    private static LoginResult DifferentLocalClinic(int? incomingClinicId = null) => new()
    {
        Success = false,
        SwitchToClinicId = incomingClinicId,
        Message = incomingClinicId is not null
            ? "این حساب مال کلینیک دیگری است. داده‌های کلینیک فعلی روی همین دستگاه نگه داشته می‌شود و برنامه می‌تواند با داده‌های کلینیک این حساب باز شود."
            : "هویت کلینیک این حساب معلوم نشد؛ دوباره تلاش کنید یا با پشتیبانی تماس بگیرید."
    };

    public bool IsLoggedIn => _currentUser != null;

    /// <summary>
    /// Order of steps: local lockout check, bound server login, unbound retry, clinic checks, token
    /// commit, then identity load. The offline fallback is used unless the server explicitly
    /// rejected the login.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string username, string password)
    {
        if (LoginAttemptTracker.IsLocked(username))
        {
            var remainingTime = LoginAttemptTracker.GetRemainingLockoutTime(username);
            // The message falls back to 15 when no remaining time is reported; the cast truncates,
            // so 4.7 minutes shows as 4.
            var remainingMinutes = remainingTime?.TotalMinutes ?? 15;
            return new LoginResult
            {
                Success = false,
                Message = $"حساب شما به دلیل تلاش‌های ناموفق متعدد قفل شده است. لطفاً {(int)remainingMinutes} دقیقه دیگر تلاش کنید."
            };
        }

        // Set in the catch below, before the offline attempt that follows it.
        bool serverUnreachable = false;

        try
        {
            // Bind this login to the installation's own clinic.
            var storedClinicId = GetStoredClinicId();
            // With no stored clinic id the request is unbound, and the retry below does not run.
            var response = await _apiClient.LoginAsync(username, password, storedClinicId);

            // The bound request may have failed only because this machine targets another clinic than the
            // account's own. Retry without a clinic to find out which clinic the account belongs to.
            if (!response.Success && storedClinicId is not null && !response.IsDefinitiveServerRejection)
            {
                // Sent only after a non-definitive failure of the bound request.
                var unboundResponse = await _apiClient.LoginAsync(username, password, null);
                if (unboundResponse.Success && unboundResponse.AccessToken is not null)
                {
                    // Only ask who this account belongs to after the server has ACCEPTED the credentials,
                    // so a rejected password never reveals which clinic an account is filed under.
                    if (unboundResponse.ClinicId is int accountClinicId && accountClinicId == storedClinicId.Value)
                    {
                        // The account is in this clinic, so the bound failure was not about the
                        // clinic; the unbound tokens are used.
                        response = unboundResponse;
                    }
                    else
                    {
                        _logger?.LogWarning(
                            "ورود: حساب {User} متعلق به کلینیک {Actual} است و داده فعلی این دستگاه مال کلینیک {Installed}. پیشنهاد تعویض کلینیک داده می‌شود.",
                            username, unboundResponse.ClinicId, storedClinicId.Value);
                        // Returns before any token is stored.
                        return DifferentLocalClinic(unboundResponse.ClinicId);
                    }
                }
            }

            if (response.Success && response.AccessToken is not null)
            {
                // Checked before committing tokens, so tokens of an account from another clinic
                // are not written.
                if (!await MatchesLocalClinicAsync(response.ClinicId))
                    return DifferentLocalClinic(response.ClinicId);

                // Commit the token pair in one CredentialSession change.
                ClinicManager.Core.Security.CredentialSession.Change(_credentialStorage, () =>
                {
                    // When the server issues no refresh token, a leftover one is wiped by
                    // ClearAll. This has to happen before StoreAccessToken, or the new access
                    // token would be wiped as well.
                    if (!string.IsNullOrEmpty(response.RefreshToken))
                        _credentialStorage.StoreRefreshToken(response.RefreshToken);
                    else if (!string.IsNullOrEmpty(_credentialStorage.GetRefreshToken()))
                        _credentialStorage.ClearAll();

                    _credentialStorage.StoreAccessToken(response.AccessToken!);
                });
                PropagateClinicId(response.ClinicId);

                User? authenticatedUser = null;
                try
                {
                    // The server profile is preferred; if loading it fails, the identity is built
                    // from the login response below.
                    authenticatedUser = await _apiClient.GetCurrentUserAsync();
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Authenticated user details could not be loaded; using desktop login identity");
                }

                // Tokens are already stored at this point, so Logout is needed to drop them when
                // the profile's clinic does not match.
                if (authenticatedUser is not null && !await MatchesLocalClinicAsync(authenticatedUser.ClinicId))
                {
                    Logout();
                    return DifferentLocalClinic(authenticatedUser.ClinicId);
                }

                // BuildUserFromLoginResponse returns null when the response lacks a positive user
                // id or a role.
                _currentUser = authenticatedUser ?? BuildUserFromLoginResponse(response, username);
                if (_currentUser is null)
                {
                    Logout();
                    _logger?.LogError("Desktop login succeeded but returned no usable identity for {Username}", username);
                    return new LoginResult
                    {
                        Success = false,
                        Message = "ورود کامل نشد. لطفاً دوباره تلاش کنید."
                    };
                }

                // Record whose credential pair the current session was issued for.
                if (_currentUser is not null)
                    _credentialStorage.StoreValue("refresh_identity",
                        $"{_currentUser.Username}|{_currentUser.ClinicId ?? GetStoredClinicId()}");

                // The profile's clinic id is propagated after the response's one, so the profile
                // value is what ends up stored.
                if (_currentUser?.ClinicId is not null)
                    PropagateClinicId(_currentUser.ClinicId);

                // Resets the local lockout counter for this username.
                LoginAttemptTracker.ClearAttempts(username);

                return new LoginResult
                {
                    Success = true,
                    User = _currentUser,
                    AccessToken = response.AccessToken,
                    RefreshToken = response.RefreshToken
                };
            }

            // Explicit server rejections never reach the offline fallback: the server answered and the
            // login genuinely failed this way.
            if (response.IsDefinitiveServerRejection)
            {
                // Used when the server sent no message.
                var message = response.Message ?? "ورود امکان‌پذیر نیست";
                // Only the server knows WHEN a lockout ends; keep what it said rather than invent something.
                if (response.StatusCode == 429 && response.RetryAfterSeconds is > 0)
                {
                    // Example: 90 seconds gives ceil(1.5) = 2 minutes, and 20 seconds gives
                    // ceil(0.33) = 1; Math.Max keeps at least 1.
                    var minutes = Math.Max(1, (int)Math.Ceiling(response.RetryAfterSeconds.Value / 60.0));
                    message = $"به دلیل تلاش‌های ناموفق پیاپی، ورود این حساب موقتاً قفل شده است. " +
                              $"لطفاً {minutes} دقیقه دیگر دوباره تلاش کنید. رمز عبور را عوض نکنید.";
                }
                _logger?.LogWarning(
                    "ورود ردشده توسط سرور برای {User}: HTTP {Status}",
                    username, response.StatusCode);
                return new LoginResult
                {
                    Success = false,
                    Message = message,
                    ServerStatusCode = response.StatusCode,
                    RetryAfterSeconds = response.RetryAfterSeconds
                };
            }

            // Server reachable but login failed; try offline login
            var offlineFallback = await TryOfflineLoginAsync(username, password);
            // Covers accounts that exist only locally while the server answered without a
            // definitive rejection.
            if (offlineFallback.Success)
            {
                LoginAttemptTracker.ClearAttempts(username);
                LogOfflineSession(username,
                    "سرور اعتبارنامه را نپذیرفت (حساب احتمالاً فقط‌محلی)");
                return offlineFallback;
            }
            // The failure counts toward the local lockout, and the message comes from the tracker
            // rather than from the offline attempt.
            LoginAttemptTracker.RecordFailedAttempt(username);
            // Preserve the server's status code so callers can tell it from a local-only failure.
            return new LoginResult
            {
                Success = false,
                ServerStatusCode = response.StatusCode,
                Message = LoginAttemptTracker.GetFailedAttemptMessage(username)
            };
        }
        catch (Exception)
        {
            serverUnreachable = true;
        }

        {
            // Reached after the server call threw.
            var offlineFallback = await TryOfflineLoginAsync(username, password);
            if (offlineFallback.Success)
            {
                // Clear attempts only on a successful login; a failed one is counted.
                LoginAttemptTracker.ClearAttempts(username);
                LogOfflineSession(username,
                    serverUnreachable ? "سرور در دسترس نیست" : "سرور در دسترس بود ولی پاسخ نداد");
                return offlineFallback;
            }
            LoginAttemptTracker.RecordFailedAttempt(username);
            // An offline result that has a message, such as a disabled account, a wrong password
            // or another clinic, is returned as is; one without a message gets the tracker's text.
            return offlineFallback.Message is null
                ? new LoginResult { Success = false, Message = LoginAttemptTracker.GetFailedAttemptMessage(username) }
                : offlineFallback;
        }
    }

    /// <summary>
    /// Builds a minimal user from the login response. The username fills FirstName and Mobile too.
    /// Returns null when UserId is missing or 0 or below, or when Role is blank.
    /// </summary>
    private static User? BuildUserFromLoginResponse(LoginResponse response, string submittedUsername)
    {
        if (response.UserId is not > 0 || string.IsNullOrWhiteSpace(response.Role))
            return null;

        var username = string.IsNullOrWhiteSpace(response.Username)
            ? submittedUsername
            : response.Username.Trim();

        return new User
        {
            Id = response.UserId.Value,
            Username = username,
            FirstName = username,
            LastName = string.Empty,
            Mobile = username,
            Role = RoleAccess.NormalizeRole(response.Role),
            ClinicId = response.ClinicId,
            IsActive = true,
            CanLogin = true
        };
    }

    /// <summary>
    /// The logged text states that there is no online token, so sync is off for this session.
    /// </summary>
    private void LogOfflineSession(string username, string reason)
    {
        _logger?.LogWarning(
            "ورود آفلاین برای {User} ({Reason}). توکن آنلاین وجود ندارد → سینک غیرفعال است.",
            username, reason);
    }

    /// <summary>
    /// A null from the database step means no such user or an error, and only then are the stored
    /// admin credentials tried.
    /// </summary>
    private async Task<LoginResult?> TryOfflineLoginAsync(string username, string password)
    {
        // First try database login (works after admin setup)
        var dbResult = await TryDatabaseLoginAsync(username, password);
        if (dbResult != null)
            return dbResult;

        // Then try stored admin credentials
        return await TryStoredAdminLoginAsync(username, password);
    }

    private async Task<LoginResult?> TryDatabaseLoginAsync(string username, string password)
    {
        try
        {
            // An unknown username returns null, which moves the login on to the stored admin
            // credentials.
            var user = await _userService.GetByUsernameAsync(username);
            if (user == null)
                return null;

            // The clinic check comes before the account state and the password checks.
            if (!await MatchesLocalClinicAsync(user.ClinicId))
                return DifferentLocalClinic(user.ClinicId);

            if (!user.CanLogin)
                return new LoginResult { Success = false, Message = "دسترسی شما به سیستم توسط مدیر غیرفعال شده است" };

            if (!user.IsActive)
                return new LoginResult { Success = false, Message = "حساب کاربری شما غیرفعال است" };

            if (!await _userService.ValidatePasswordAsync(username, password))
                return new LoginResult { Success = false, Message = "نام کاربری یا رمز عبور اشتباه است" };

            // This assignment runs the setter, so the workspace and sections are published here.
            _currentUser = user;
            user.LastLoginAt = ClinicClock.Now;
            _userService.UpdateAsync(user);
            // The prefix marks a locally issued token, followed by a GUID in N format (32 hex
            // digits).
            var offlineToken = $"{OfflineTokenPrefix}{Guid.NewGuid():N}";
            StoreOfflineToken(offlineToken, user);

            return new LoginResult
            {
                Success = true,
                User = _currentUser,
                AccessToken = offlineToken,
                Message = "ورود آفلاین موفق"
            };
        }
        catch (Exception)
        {
            // Any exception becomes null, which lets the stored-admin path run.
            return null;
        }
    }

    /// <summary>
    /// Without the setup flag it returns a failure with no message, so LoginAsync substitutes the
    /// tracker's message.
    /// </summary>
    private async Task<LoginResult?> TryStoredAdminLoginAsync(string username, string password)
    {
        // The locally stored admin may only sign in when its clinic matches the clinic of the local data.
        if (_credentialStorage.GetValue("admin_setup_complete") != "true")
            return new LoginResult { Success = false };

        // The stored clinic id stands in as the admin's clinic.
        if (!await MatchesLocalClinicAsync(GetStoredClinicId()))
            return DifferentLocalClinic(GetStoredClinicId());

        var storedUsername = _credentialStorage.GetValue("admin_username");
        var storedPasswordHash = _credentialStorage.GetValue("admin_password_hash");

        if (string.IsNullOrEmpty(storedUsername) || string.IsNullOrEmpty(storedPasswordHash))
            return new LoginResult { Success = false };

        // Compare the normalized forms of the usernames.
        if (!string.Equals(ClinicManager.Core.Security.UsernameNormalizer.Normalize(username),
                ClinicManager.Core.Security.UsernameNormalizer.Normalize(storedUsername), StringComparison.Ordinal))
            return new LoginResult { Success = false, Message = "نام کاربری یا رمز عبور اشتباه است" };

        if (!VerifyStoredAdminPassword(password, storedPasswordHash))
            return new LoginResult { Success = false, Message = "نام کاربری یا رمز عبور اشتباه است" };

        // A synthetic user with Id 1 and no ClinicId, so StoreOfflineToken falls back to the
        // stored clinic id for its identity.
        _currentUser = new User
        {
            Id = 1,
            Username = storedUsername,
            FirstName = "مدیر",
            LastName = "سیستم",
            Role = "Admin",
            IsActive = true,
            CanLogin = true,
            CreatedAt = ClinicClock.Now,
        };

        var offlineToken = $"{OfflineTokenPrefix}{Guid.NewGuid():N}";
        StoreOfflineToken(offlineToken, _currentUser);

        return new LoginResult
        {
            Success = true,
            User = _currentUser,
            AccessToken = offlineToken,
            Message = "ورود آفلاین موفق"
        };
    }

    /// <summary>
    /// A stored admin hash is either the current PasswordHasher form or the legacy machine-salted
    /// SHA-256 form.
    /// </summary>
    private static bool VerifyStoredAdminPassword(string password, string storedHash)
    {
        // The current format is tried first; only if it fails is the legacy hash compared.
        if (PasswordHasher.Verify(password, storedHash)) return true;
        return string.Equals(LegacyMachineSaltedHash(password), storedHash, StringComparison.Ordinal);
    }

    /// <summary>The legacy admin hash: SHA-256 over the UTF-8 password plus a machine-derived salt.</summary>
    private static string LegacyMachineSaltedHash(string password)
    {
        // The salt includes the machine name, so a legacy hash made under another machine name
        // does not match.
        var salt = GetMachineSalt();
        using var sha256 = SHA256.Create();
        return Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(password + salt)));
    }

    private static string GetMachineSalt()
    {
        try
        {
            // If reading the machine name throws, a fixed salt without the name is used instead.
            var machineName = Environment.MachineName;
            return "ClinicManager_Salt_2024_" + machineName;
        }
        catch
        {
            return "ClinicManager_Salt_2024";
        }
    }

    /// <summary>
    /// The credentials are cleared first, then the setter resets the workspace to "admin" and
    /// clears the context user and sections.
    /// </summary>
    public void Logout()
    {
        // The token pair goes in one CredentialSession change, so a refresh still in flight for
        // this session cannot store its pair afterwards.
        ClinicManager.Core.Security.CredentialSession.Change(_credentialStorage, _credentialStorage.ClearAll);
        _currentUser = null;
    }

    public User? GetCurrentUser()
    {
        // Returns the user as seen through the current workspace, not the stored object itself.
        return _currentUser is null ? null : OwnerWorkspace.View(_currentUser, Workspace);
    }

    public async Task<bool> ValidateTokenAsync()
    {
        // With no access token, it returns false without calling the server.
        if (!_credentialStorage.HasAccessToken)
            return false;

        try
        {
            var identity = await _apiClient.GetCurrentUserAsync();
            if (identity is not null && !await MatchesLocalClinicAsync(identity.ClinicId))
            {
                Logout();
                return false;
            }
            // A null identity clears the current user through the setter and returns false, but
            // the stored tokens are kept.
            _currentUser = identity;
            return _currentUser != null;
        }
        catch
        {
            // On an exception the current user is left unchanged.
            return false;
        }
    }

    /// <summary>
    /// Returns true to keep the session and false after logging it out. A server token is checked
    /// with the server, and any other token with the local user store.
    /// </summary>
    public async Task<bool> RevalidateCurrentUserAsync()
    {
        var user = _currentUser;
        if (user is null)
            return false;

        try
        {
            if (ClinicManager.Core.Security.AuthTokens.IsRealOnlineToken(_credentialStorage.GetAccessToken()))
            {
                var authoritative = await _apiClient.GetCurrentUserAsync();
                // No answer from the server keeps the session.
                if (authoritative is null)
                    return true;
                if (!authoritative.CanLogin || !authoritative.IsActive || !await MatchesLocalClinicAsync(authoritative.ClinicId))
                {
                    Logout();
                    return false;
                }
                _currentUser = authoritative;
                return true;
            }

            // Local-login sessions have a synthetic offline_ token. There is no server session to
            // revalidate, but the local account can still be disabled or deleted while the
            // service is running.
            var localUser = await _userService.GetByUsernameAsync(user.Username);
            if (localUser is null)
                return true;
            if (!localUser.CanLogin || !localUser.IsActive || !await MatchesLocalClinicAsync(localUser.ClinicId))
            {
                Logout();
                return false;
            }

            return true;
        }
        catch
        {
            // Connectivity loss must not lock out a valid session.
            return true;
        }
    }

    private const string OfflineTokenPrefix = "offline_";

    /// <summary>
    /// The identity has the form "username|clinicId", such as "admin|3". The refresh token is kept
    /// only when an online login recorded the same refresh_identity; otherwise it is emptied in the
    /// same change.
    /// </summary>
    private void StoreOfflineToken(string token, User user)
    {
        var identity = $"{user.Username}|{user.ClinicId ?? GetStoredClinicId()}";
        // A refresh token issued for another identity is dropped together with the new offline token.
        ClinicManager.Core.Security.CredentialSession.Change(_credentialStorage, () =>
        {
            _credentialStorage.StoreValue("offline_identity", identity);
            if (_credentialStorage.GetValue("refresh_identity") != identity)
                _credentialStorage.StoreRefreshToken(string.Empty);
            _credentialStorage.StoreAccessToken(token);
        });
    }

    /// <summary>
    /// The generation is read before the request. IfCurrent reads the refresh token only if no
    /// credential change has happened since, and CommitRefresh receives that generation and the old
    /// token.
    /// </summary>
    public async Task<bool> RefreshTokenAsync()
    {
        // Capture the generation before asking the server, and commit through CommitRefresh: a refresh that
        // completes after the account has changed must not write its pair under the new account's identity.
        // The token read is checked against the same generation.
        long generation = ClinicManager.Core.Security.CredentialSession.Generation(_credentialStorage);
        string? refreshToken = null;
        if (!ClinicManager.Core.Security.CredentialSession.IfCurrent(_credentialStorage, generation,
                () => refreshToken = _credentialStorage.GetRefreshToken()))
            return false;
        // This includes a refresh token emptied by StoreOfflineToken.
        if (string.IsNullOrEmpty(refreshToken))
            return false;

        try
        {
            var response = await _apiClient.RefreshTokenAsync(refreshToken);
            return response.Success && response.AccessToken is not null
                && ClinicManager.Core.Security.CredentialSession.CommitRefresh(
                    _credentialStorage, generation, refreshToken, response.AccessToken, response.RefreshToken);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The local credentials are written first, then the database user, then a server setup that
    /// runs without being awaited. Success is reported even when the database step failed, in which
    /// case a synthetic admin is returned.
    /// </summary>
    public async Task<SetupAdminResult> SetupInitialAdminAsync(string username, string password)
    {
        StoreAdminCredentialsLocally(username, password);

        var adminUser = await CreateAdminInDatabase(username, password);

        // Exceptions are caught inside the task, so a server failure never reaches the caller.
        _ = Task.Run(async () =>
        {
            try { await _apiClient.SetupInitialAdminAsync(username, password); }
            catch { /* Server may be down; local setup is sufficient for offline-first */ }
        });

        return new SetupAdminResult
        {
            Success = true,
            Message = "کاربر مدیر با موفقیت ایجاد شد",
            Admin = adminUser ?? CreateLocalAdmin(username)
        };
    }

    private async Task<User?> CreateAdminInDatabase(string username, string password)
    {
        try
        {
            // An existing user is returned unchanged; only the locally stored hash from the step
            // before gets the new password.
            var existing = await _userService.GetByUsernameAsync(username);
            if (existing != null)
                return existing;

            var adminUser = new User
            {
                Username = username,
                FirstName = "مدیر",
                LastName = "سیستم",
                Role = "Admin",
                IsActive = true,
                CanLogin = true,
                Mobile = ""
            };
            return await _userService.CreateAsync(adminUser, password);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void StoreAdminCredentialsLocally(string username, string password)
    {
        _credentialStorage.StoreValue("admin_username", username);
        // Stored in PasswordHasher form, which VerifyStoredAdminPassword checks first.
        _credentialStorage.StoreValue("admin_password_hash", PasswordHasher.Hash(password));
        // The flag is written after the username and hash.
        _credentialStorage.StoreValue("admin_setup_complete", "true");
    }

    private static User CreateLocalAdmin(string username)
    {
        return new User
        {
            Id = 1,
            Username = username,
            FirstName = "مدیر",
            LastName = "سیستم",
            Role = "Admin",
            IsActive = true,
            CanLogin = true,
            CreatedAt = ClinicClock.Now
        };
    }

    /// <summary>
    /// Returns true from local evidence alone. The server is asked only when there are no local
    /// users and setup is not complete, and a server failure gives false.
    /// </summary>
    public async Task<bool> HasAdminUserAsync()
    {
        // A local account or a completed local setup means an admin exists; the server is asked only otherwise.
        try
        {
            var localUsers = await _userService.GetAllAsync();
            if (localUsers.Any() || _credentialStorage.GetValue("admin_setup_complete") == "true")
                return true;
        }
        catch { /* local profile unreadable: fall back to the server */ }

        // Repeats the flag check for the case where GetAllAsync threw before the flag was read.
        if (_credentialStorage.GetValue("admin_setup_complete") == "true")
            return true;

        try
        {
            return await _apiClient.HasAdminUserAsync();
        }
        catch
        {
            return false;
        }
    }
}
