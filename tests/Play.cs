using System;
using System.IO;
using System.Linq;
using System.Threading;
using Firebase.Database;
using Newtonsoft.Json;
using TMPro;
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

    /// <summary>
    /// Runs frames for the given seconds, for what must not happen.
    /// </summary>
    public static void Wait(this Session _session, double _seconds = 0.3)
    {
        DateTime end = DateTime.Now.AddSeconds(_seconds);
        _session.Until(() => DateTime.Now > end);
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
        _session.Until(() => _session.Do($"show {phone}").Contains("HomeConnection"));
        _session.Do($"type {phone} Name {_name}");
        _session.Do($"type {phone} Code {_code}");
        _session.Until(() => _session.Do($"tap {phone} Join") == "");
        _session.Until(() => _session.Do($"show {phone}").Contains("WaitingRoom"));
        return phone;
    }

    /// <summary>
    /// Hosts a room with a short explanation, joins the names in order and taps Start on phone 1.
    /// </summary>
    public static string Start(this Session _session, params string[] _names)
    {
        string code = _session.Host();
        _session.Find<RoomManager>("tv", "RoomManager").explanationTime = 0.2f;
        foreach (string name in _names)
        {
            _session.Join(name, code);
        }
        _session.Until(() => _session.Text("tv", $"Player{_names.Length}") == _names[^1]);
        _session.Until(() => _session.Do("tap 1 Start") == "");
        return code;
    }

    /// <summary>
    /// Each phone takes and sends its two photos, the second with the other camera.
    /// </summary>
    public static void SendPhotos(this Session _session, int _phones)
    {
        for (int i = 1; i <= _phones; i++)
        {
            _session.Until(() => _session.Do($"show {i}").Contains("TakePicture"));
            foreach (string button in new[] { "Freeze", "Submit", "Switch", "Freeze", "Submit" })
            {
                Assert.Equal("", _session.Do($"tap {i} {button}"));
                _session.Frame();
            }
        }
    }

    /// <summary>
    /// Plays a short round with the given names until every phone shows its end screen.
    /// </summary>
    public static string PlayToTheEnd(this Session _session, params string[] _names)
    {
        string code = _session.Start(_names);
        _session.Find<VotingPage>("tv", "voting page").votingTime = 0.3f;
        _session.SendPhotos(_names.Length);
        _session.Until(() => _session.OnEveryPhone("EndGame", _names.Length));
        return code;
    }

    public static Room Room(string _code)
    {
        return JsonConvert.DeserializeObject<Room>(FirebaseDatabase.DefaultInstance.RootReference.Child("rooms").Child(_code).GetValueAsync().Result.GetRawJsonValue() ?? "null");
    }

    public static bool OnEveryPhone(this Session _session, string _page, int _phones)
    {
        return Enumerable.Range(1, _phones).All(x => _session.Do($"show {x}").Contains(_page));
    }
}
