/*
 * Runs the first-launch form as a small state machine keyed by the Step string: signin, create,
 * code, forgot, sent and google. Each step decides which parts of the form show, what the texts
 * say and what the primary command does. Account calls run through Work, which holds IsWorking for
 * their duration so every command is disabled, and which turns failures into the Error text.
 * Creating an account keeps the sign-up ticket and the chosen password only until the code step is
 * left. Finishing or skipping forgets the password, closes the form and saves WelcomeDone.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using Pulse.Core;
using Pulse.Core.Accounts;

namespace Pulse.App;

/// <summary>
/// The first-launch form: a Google button, plus email and password. The
/// settings' `WelcomeDone` holds whether it was finished or skipped.
/// </summary>
public sealed partial class WelcomeViewModel : ObservableObject
{
    /// <summary>
    /// The fewest characters accepted as a password, both when signing in and when creating an
    /// account.
    /// </summary>
    private const int ShortestPassword = 8;
    private readonly MainViewModel _main;
    /// <summary>
    /// The cancellation source of the browser sign-in in progress, so that Back and Skip can cancel it.
    /// </summary>
    private System.Threading.CancellationTokenSource _google;
    private bool _isOpen;
    private bool _isWorking;
    /// <summary>
    /// True during a resend, so the label and note say a new code is on its way rather than
    /// confirming.
    /// </summary>
    private bool _isResending;
    private string _step = "signin";
    private string _email = "";
    private string _password = "";
    private string _code = "";
    private string _error = "";
    private string _note = "";
    /// <summary>
    /// The ticket returned by SignUp, which Confirm needs together with the six digits.
    /// </summary>
    private string _ticket = "";
    /// <summary>
    /// The password chosen at sign-up, kept so Resend can ask for another code without retyping it.
    /// </summary>
    private string _newPassword = "";

    public WelcomeViewModel(MainViewModel main)
    {
        _main = main;
        // Every command is disabled while IsWorking, so no two account calls run at once.
        PrimaryCommand = new RelayCommand(() => Primary(), () => !IsWorking);
        GoogleCommand = new RelayCommand(() => Google(), () => !IsWorking);
        SwitchCommand = new RelayCommand(() => Step = IsCreate ? "signin" : "create", () => !IsWorking);
        ForgotCommand = new RelayCommand(() => Step = "forgot", () => !IsWorking);
        ResendCommand = new RelayCommand(() => Resend(), () => !IsWorking);
        BackCommand = new RelayCommand(Back, () => !IsWorking);
        SkipCommand = new RelayCommand(() => { _google?.Cancel(); Finish(null); }, () => !IsWorking);
    }

    private AccountSession Account => _main.Host.Account;

    public bool IsOpen { get => _isOpen; private set => Set(ref _isOpen, value); }

    /// <summary>What the form asks next: signin, google, create, code, forgot or sent.</summary>
    public string Step
    {
        get => _step;
        private set
        {
            // Setting the same step again does nothing, and so leaves typed codes and messages as
            // they are.
            if (!Set(ref _step, value)) return;
            // Leaving the code step ends the sign-up, so the next one starts clean.
            if (value is not "code") _ticket = _newPassword = "";
            // What was typed belongs to the step it was typed in.
            Code = "";
            Error = "";
            Note = "";
            // An empty name refreshes every binding, since nearly every property of the form
            // depends on Step.
            OnPropertyChanged(string.Empty);
        }
    }

    public bool IsCreate => Step is "create";
    public bool HasGoogle => Step is "signin" or "create";
    public bool HasEmail => Step is "signin" or "create" or "forgot";
    public bool HasPassword => Step is "signin" or "create";
    public bool HasForgot => Step is "signin";
    public bool HasCode => Step is "code";
    /// <summary>
    /// The google step has no primary button; while the browser is open, only Back and Skip remain.
    /// </summary>
    public bool HasPrimary => Step is not "google";
    public bool IsWaiting => Step is "google";
    public bool HasBack => Step is "forgot" or "google" or "code";

    public string Title => Step switch
    {
        "create" => L.T("Create your account"),
        "code" or "sent" => L.T("Check your email"),
        "forgot" => L.T("Reset your password"),
        "google" => L.T("Finish in your browser"),
        _ => L.T("Welcome to Pulse"),
    };

    public string Intro => Step switch
    {
        "create" => L.T("It is free, and your plan follows you to every PC."),
        "code" => L.F($"Type the six digits sent to {Email.Trim()}."),
        "forgot" => L.T("Pulse will email you a link to choose a new one."),
        "sent" => L.F($"If {Email.Trim()} has an account, the link is on its way."),
        "google" => L.T("Choose your Google account there. Pulse goes on by itself."),
        _ => L.T("Sign in to get started."),
    };

    /// <summary>The rule stated before it is broken, not after.</summary>
    public string PasswordHint => IsCreate
        ? L.F($"At least {ShortestPassword} characters") : "";

    /// <summary>
    /// The label changes while working, so the button shows that a press was taken.
    /// </summary>
    public string PrimaryLabel => IsWorking
        ? Step switch
          {
              "create" => L.T("Creating your account"),
              "code" => L.T(_isResending ? "Sending a new code" : "Confirming"),
              "forgot" => L.T("Sending"),
              _ => L.T("Signing in"),
          }
        : Step switch
          {
              "create" => L.T("Create account"),
              "code" => L.T("Confirm"),
              "forgot" => L.T("Email me a link"),
              "sent" => L.T("Back to sign in"),
              _ => L.T("Sign in"),
          };

    public string BackLabel => L.T(HasCode ? "Back" : "Back to sign in");
    public string SwitchQuestion => L.T(IsCreate ? "Already have an account?" : "New to Pulse?");
    public string SwitchLabel => L.T(IsCreate ? "Sign in" : "Create an account");

    /// <summary>
    /// Editing a field clears the current error, so a stale message does not sit beside corrected
    /// input.
    /// </summary>
    public string Email { get => _email; set { if (Set(ref _email, value)) Error = ""; } }
    public string Password { get => _password; set { if (Set(ref _password, value)) Error = ""; } }
    public string Code { get => _code; set { if (Set(ref _code, value)) Error = ""; } }

    public string Error { get => _error; private set { if (Set(ref _error, value)) OnPropertyChanged(nameof(HasError)); } }
    public bool HasError => _error.Length > 0;
    public string Note { get => _note; private set { if (Set(ref _note, value)) OnPropertyChanged(nameof(HasNote)); } }
    public bool HasNote => _note.Length > 0;

    public bool IsWorking
    {
        get => _isWorking;
        private set
        {
            if (!Set(ref _isWorking, value)) return;
            OnPropertyChanged(nameof(PrimaryLabel));
            // This makes WPF ask each command's CanExecute again, so the buttons turn off and on
            // with IsWorking.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    public RelayCommand PrimaryCommand { get; }
    public RelayCommand GoogleCommand { get; }
    public RelayCommand SwitchCommand { get; }
    public RelayCommand ForgotCommand { get; }
    public RelayCommand ResendCommand { get; }
    public RelayCommand BackCommand { get; }
    public RelayCommand SkipCommand { get; }

    public event Action Cleared;

    /// <summary>Raised when a browser sign-in lands, for the window to take the front.</summary>
    public event Action Returned;

    public void Open()
    {
        Step = "signin";
        IsOpen = true;
    }

    private async Task Primary()
    {
        // On the sent step the primary button only leads back to sign-in, without checking any
        // field.
        if (Step == "sent")
        {
            Step = "signin";
            return;
        }

        // A field that cannot be right is corrected before the form leaves.
        var digits = SignupCode.Normalize(Code);
        // A code is checked only on the code step; elsewhere a code that does not normalize is
        // ignored.
        if (HasCode && digits is null)
        {
            Error = L.T("Type the six digits from the email.");
            return;
        }

        // The email is checked on every step, including code, where it still holds the address the
        // code was sent to.
        if (!LooksLikeEmail().IsMatch(Email.Trim()))
        {
            Error = L.T("Enter your email address, like name@example.com.");
            return;
        }

        // The password is checked only on the steps that show it; forgot and code have no password
        // field.
        if (HasPassword && Password.Length < ShortestPassword)
        {
            Error = IsCreate
                ? L.F($"Choose a password of at least {ShortestPassword} characters.")
                : L.T("That password is too short to be right.");
            return;
        }

        await Work(async () =>
        {
            switch (Step)
            {
                case "create":
                    await SendCode(Password);
                    break;
                case "code":
                    // digits cannot be null here, because the code step already returned when it
                    // did not normalize.
                    Finish(await Account.Confirm(_ticket, digits!));
                    break;
                case "forgot":
                    await Account.Forgot(Email.Trim());
                    Step = "sent";
                    break;
                default:
                    var account = await Account.SignIn(Email.Trim(), Password);
                    Finish(account);
                    break;
            }
        });
    }

    private async Task Resend()
    {
        // Set before Work starts, so the working label already reads as a resend.
        _isResending = true;
        await Work(() => SendCode(_newPassword));
        _isResending = false;
    }

    /// <summary>Asks for the code. The password goes with the ticket, never the form.</summary>
    private async Task SendCode(string password)
    {
        // If SignUp throws, the step does not change, and the typed password stays for another
        // try.
        var requested = await Account.SignUp(Email.Trim(), password);
        Step = "code";
        // ForgetPassword next blanks the ticket and the kept password too, so both are assigned
        // only after it.
        Code = "";
        // Kept past this call so a new code can be asked for.
        ForgetPassword();
        (_ticket, _newPassword) = (requested.Ticket, password);
        // A test code returned by the server is shown directly; otherwise a note appears only on a
        // resend.
        Note = requested.TestCode is { } code
            ? L.F($"Test server: the code is {code}.")
            : _isResending ? L.T("A new code is on its way.") : "";
    }

    private async Task Work(Func<Task> work)
    {
        Error = "";
        IsWorking = true;
        try
        {
            await work();
        }
        catch (AccountException exception)
        {
            // A refused password does not belong to the next try.
            if (Step == "signin" && exception.Status == 401) ForgetPassword();
            // The server's own message is shown as the error.
            Error = exception.Message;
        }
        catch (Exception exception)
        {
            Log.Warn("Signing in failed.", exception);
            // Any other failure is logged and shown as the common unreachable message.
            Error = AccountException.Unreachable;
        }
        finally
        {
            IsWorking = false;
        }
    }

    private async Task Google()
    {
        // Showing the google step first starts the waiting bar and hides the rest of the form
        // while the browser is open.
        Step = "google";
        // The field holds the same source the using block will dispose, so Back reaches the
        // current attempt.
        using var cancel = _google = new System.Threading.CancellationTokenSource();
        try
        {
            // Finish closes the form before Returned raises the window, so the window comes
            // forward already past the form.
            var account = await Account.SignInWithBrowser(Browser.Open, cancel.Token);
            Finish(account);
            Returned?.Invoke();
        }
        catch (OperationCanceledException)
        {
            // Back or Skip was pressed, and already moved the form.
        }
        catch (Exception exception)
        {
            // A sign-in is still usable after a Google one falls through.
            if (exception is not AccountException) Log.Warn("Signing in with the browser failed.", exception);
            // Any failure returns to signin, with a message that is the server's own or a general
            // one.
            Step = "signin";
            Error = exception is AccountException
                ? exception.Message
                : L.T("Google did not sign you in. Try again.");
        }
        finally
        {
            // Cleared only if no newer attempt has replaced it; for example, when Back is followed
            // quickly by another Google press, this older attempt must not null the newer source.
            if (_google == cancel) _google = null;
        }
    }

    private void Back()
    {
        _google?.Cancel();
        // HasCode is read before Step changes, so the code step goes back to create and every
        // other step goes back to signin.
        Step = HasCode ? "create" : "signin";
    }

    private void Finish(string account)
    {
        // Both a completed sign-in and a skip mark the welcome as done; only a sign-in passes an
        // account to show.
        IsOpen = false;
        ForgetPassword();
        Remember(true);
        if (account is not null) _main.Dialogs.Info(L.T("Signed in"), account);
    }

    /// <summary>The typed password, wherever it still lives: box, field, or retry ticket.</summary>
    private void ForgetPassword()
    {
        // Raising Cleared also empties both password boxes in the view.
        Password = _ticket = _newPassword = "";
        Cleared?.Invoke();
    }

    public void SignOut()
    {
        Account.SignOut();
        // WelcomeDone is reset, so the form will be offered again, and Open resets it to signin.
        Remember(false);
        Open();
    }

    private void Remember(bool done)
    {
        _main.Host.Settings.WelcomeDone = done;
        // A failed save is logged and not thrown, so the flag still holds in memory for this run.
        try { _main.Host.SaveSettings(); }
        catch (Exception exception) { Log.Warn("Settings could not be saved.", exception); }
    }

    /// <summary>Test-only: shows a step as it would look, with the given texts.</summary>
    internal void Preview(string step, string email = "", string error = "", string note = "")
    {
        IsOpen = true;
        Step = step;
        Email = email;
        Error = L.T(error);
        Note = L.T(note);
        // Setting a step equal to the current one would raise nothing, so every binding is
        // refreshed here anyway.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>The demo ends; the form closes.</summary>
    internal void EndPreview() => IsOpen = false;

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$")]
    private static partial Regex LooksLikeEmail();
}
