/*
 * Builds the share window's state. The constructor draws the results picture straight away with no
 * link, and the three commands copy that picture, copy the link, or save the picture as a PNG.
 * Find is meant to run once the window is showing. For a signed-in user it asks for an invitation;
 * when one comes back, it stores the URL, redraws the picture with the link and announces HasLink.
 * Both clipboard commands go through ToClipboard, so a clipboard refusal is logged rather than
 * thrown, and Note only changes when something worked.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Pulse.Core;
using Pulse.Core.Accounts;

namespace Pulse.App;

/// <summary>
/// The picture Pulse draws of somebody's feels, and the invitation Pulse writes with their words.
///
/// The picture can be copied or saved, and once somebody is signed in it also carries the link
/// to their invitation.
/// </summary>
public sealed class ShareDialog : DialogViewModel
{
    private readonly ShareFacts _facts;
    private readonly bool _signedIn;

    private System.Windows.Media.Imaging.BitmapSource _picture;
    private string _link = "";
    private string _note = "";

    public ShareDialog(ShareFacts facts, bool signedIn)
        : base(L.T("Show a friend"),
               L.T(signedIn
                       ? "Your friend gets a week of Pulse Pro, and so do you, when they sign in to Pulse on their PC."
                       : "Sign in to Pulse, and the picture also gives your friend and you a week of Pro."),
               // Copy puts the *picture* on the clipboard: that is what somebody wants to paste
               // into a message, and it works whether or not they are signed in.
               L.T("Copy the picture"), L.T("Close"))
    {
        _facts = facts;
        _signedIn = signedIn;
        // The first picture is drawn with an empty link, so the window has something to show
        // before Find has been answered; Find replaces it later.
        _picture = ShareCard.Draw(facts, _link);

        CopyCommand = new RelayCommand(
            () =>
            {
                // ToClipboard returns false when Windows refuses, and Note then keeps whatever it
                // said before rather than claiming a copy.
                if (ToClipboard(() => Clipboard.SetImage(Picture)))
                {
                    Note = L.T("Copied. Paste it with Ctrl+V.");
                }
            });

        LinkCommand = new RelayCommand(
            () =>
            {
                // Copies whatever _link holds, which is empty until Find has stored an invitation
                // URL.
                if (ToClipboard(() => Clipboard.SetText(_link)))
                {
                    Note = L.T("The link is copied.");
                }
            });

        SaveCommand = new RelayCommand(Save);
    }

    /// <summary>The picture, with the invitation link drawn in once there is one.</summary>
    public BitmapSource Picture
    {
        get => _picture;
        private set => Set(ref _picture, value);
    }

    /// <summary>
    /// The same numbers as the picture, in words, for somebody on a screen-reader.
    /// </summary>
    public string PictureText => ShareCard.Words(_facts);

    /// <summary>What just happened, in words. Empty until the first button is pressed.</summary>
    public string Note
    {
        get => _note;
        private set => Set(ref _note, value);
    }

    /// <summary>Whether there is a link yet, which is what turns the second button into one.</summary>
    public bool HasLink => _link.Length > 0;

    public RelayCommand CopyCommand { get; }
    public RelayCommand LinkCommand { get; }
    public RelayCommand SaveCommand { get; }

    /// <summary>
    /// Finds the invitation behind this picture, if anybody is signed in. Called once, after the
    /// window is on the screen: asking for a link should not stop the picture, and should not
    /// happen for somebody who has not signed in.
    /// </summary>
    public async System.Threading.Tasks.Task Find(Func<System.Threading.Tasks.Task<Invitation?>> ask)
    {
        // Someone who is not signed in is never asked, so _link stays empty and HasLink stays
        // false.
        if (!_signedIn)
        {
            return;
        }

        Invitation? invitation = await ask();
        // With no invitation, the picture without a link is left as it is.
        if (invitation is null)
        {
            return;
        }

        _link = invitation.Url;
        // The picture is drawn again rather than changed in place, and the Picture setter raises
        // the change so the bound image updates.
        Picture = ShareCard.Draw(_facts, _link);
        // HasLink is computed from _link rather than set, so nothing else would tell the view that
        // it changed.
        OnPropertyChanged(nameof(HasLink));
    }

    /// <summary>
    /// Puts something on the clipboard, or says in words that Windows would not let Pulse.
    ///
    /// Clipboard.SetText is Windows's, so when Windows refuses, its message is the wrong shape
    /// on two counts: raw English, and "OpenClipboard failed" (it is addressed to a developer).
    /// Somebody who taps Copy just gets words instead.
    /// </summary>
    public static bool ToClipboard(Action put)
    {
        // Only ExternalException and OutOfMemoryException are caught; any other exception still
        // propagates to the command that called this.
        try
        {
            put();
            return true;
        }
        catch (Exception ex) when (ex is ExternalException or OutOfMemoryException)
        {
            Log.Warn("The clipboard did not take it.", ex);
            return false;
        }
    }

    private void Save()
    {
        SaveFileDialog save = new()
        {
            // The Pictures folder, where screenshots usually go.
            FileName = "Pulse",
            DefaultExt = ".png",
            Filter = "PNG|*.png",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
        };

        // ShowDialog returns false or null when the dialog is cancelled, and nothing is written
        // then.
        if (save.ShowDialog(Application.Current.MainWindow) != true)
        {
            return;
        }

        try
        {
            PngBitmapEncoder encoder = new();
            // The current Picture is encoded, so a save made after Find includes the link and one
            // made before it does not.
            encoder.Frames.Add(BitmapFrame.Create(Picture));
            using FileStream file = File.Create(save.FileName);
            // File.Create overwrites an existing file of the same name.
            encoder.Save(file);
            Note = L.T("Saved.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An IO or access failure becomes a Note; any other exception is not caught here.
            Log.Warn("The picture could not be saved.", ex);
            Note = L.T("It could not be saved there.");
        }
    }
}
