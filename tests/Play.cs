using System;
using System.IO;
using System.Threading;
using TMPro;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives the start's scenes as a player would, each run with its own data folder.
/// </summary>
static class Play
{
    public static Session Open(string _folder = null)
    {
        return new Session(_folder ?? Folder());
    }

    public static string Folder()
    {
        return Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
    }

    /// <summary>
    /// Runs frames until the condition holds; fails after the given seconds.
    /// </summary>
    public static void Until(this Session _session, Func<bool> _done, double _seconds = 10)
    {
        DateTime end = DateTime.Now.AddSeconds(_seconds);
        while (!_done())
        {
            Assert.True(DateTime.Now < end, "timed out");
            _session.Frame();
            Thread.Sleep(2);
        }
    }

    public static string Text(this Session _session, string _scene, string _label)
    {
        return _session.Find<TextMeshProUGUI>(_scene, _label)?.text;
    }

    /// <summary>
    /// Opens the TV and waits for its room code.
    /// </summary>
    public static string Host(this Session _session)
    {
        _session.Do("host");
        _session.Until(() => !string.IsNullOrEmpty(_session.Text("tv", "RoomCode")));
        return _session.Text("tv", "RoomCode");
    }

    /// <summary>
    /// Opens a phone, types the name and code, taps Join once it can be tapped, and gives the
    /// phone's scene name.
    /// </summary>
    public static string Join(this Session _session, string _name, string _code)
    {
        string phone = _session.Do("phone").Split(' ')[^1].Trim();
        _session.Until(() => _session.Find<Button>(phone, "Join")?.interactable == true);
        _session.Do($"type {phone} Name {_name}");
        _session.Do($"type {phone} Code {_code}");
        _session.Do($"tap {phone} Join");
        return phone;
    }
}
