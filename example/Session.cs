/*
 * Builds text-driven copies of the game's scenes and carries out typed commands against them. The
 * constructor loads the prompts into one shared PromptList. A "host" line builds the TV tree with
 * Tv, and each "phone" line builds a numbered phone tree with Phone. Both builders make their
 * objects through Page, Child, Label and Button, which wire the game components to each other.
 * Find, Menu and Show walk those trees through Tree, so they see objects in the order they were
 * created. Only objects registered by Page count as pages when Show prints a scene.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Firebase;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Does Unity's part for the game: builds the TV and phone scenes from the game's classes as the
/// Unity scenes hold them, runs their frames and carries out typed lines.
/// </summary>
public class Session
{
    /// <summary>
    /// One PromptList instance is handed to the TV's and every phone's loader, room, voting page
    /// and question handler, so they all share one set of prompts; Menu also offers it as a target.
    /// </summary>
    public readonly PromptList promptList = new PromptList();
    /// <summary>
    /// Scenes are keyed "tv" and "1", "2", …; "host" again replaces the "tv" entry instead of
    /// adding one.
    /// </summary>
    public readonly Dictionary<string, GameObject> scenes = new Dictionary<string, GameObject>();
    /// <summary>
    /// Holds only objects made by Page; Show lists these and nothing else as pages.
    /// </summary>
    readonly HashSet<GameObject> pages = new HashSet<GameObject>();
    /// <summary>
    /// Inactive holder outside every scene, so prefab objects stay off screen and Find, Menu and
    /// Show never reach them.
    /// </summary>
    readonly GameObject prefabs;

    /// <summary>
    /// Opens the stand-ins' data folder (null: FIREBASE_STUB_DIR, else a new temporary one) and
    /// loads the PromptList asset's data.
    /// </summary>
    public Session(string _dataFolder)
    {
        FrameLoop.Reset();
        LocalData.Open(_dataFolder);
        prefabs = new GameObject("prefabs");
        prefabs.SetActive(false);
        // The prompts come from PromptList.json in the program's own folder, read once per
        // session.
        promptList.prompts = JsonConvert.DeserializeObject<List<Prompt>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "PromptList.json")));
    }

    public void Frame()
    {
        FrameLoop.Frame();
    }

    /// <summary>
    /// Carries out one typed line and gives what it prints.
    /// </summary>
    public string Do(string _line)
    {
        // The split gives at most three parts, so the third keeps every later space: "type 1 Name
        // Ann Lee" gives "type", "1" and "Name Ann Lee".
        string[] words = _line.Trim().Split(' ', 3);
        string rest = words.Length > 2 ? words[2] : "";
        // An empty line gives the word "" and falls to the help text.
        switch (words[0])
        {
            case "host":
                scenes["tv"] = Tv();
                return "opened scene tv\n";
            case "phone":
                // Phones are numbered by counting the scenes other than the TV, so the third phone
                // opened is "3".
                string name = (scenes.Count(x => x.Key != "tv") + 1).ToString();
                scenes[name] = Phone(name);
                return $"opened scene {name}\n";
            case "type" when words.Length > 1:
                // The field name is the first word of the third part, "Name" in the example above.
                TMP_InputField field = Find<TMP_InputField>(words[1], words.Length > 2 ? words[2].Split(' ')[0] : "");
                if (field == null || !field.gameObject.activeInHierarchy)
                {
                    return "no such field on screen\n";
                }
                // Everything after the field name becomes the text, "Ann Lee" here; a line with no
                // text empties the field.
                field.text = rest.Contains(' ') ? rest.Substring(rest.IndexOf(' ') + 1) : "";
                return "";
            case "tap" when words.Length > 2:
                // Here the whole rest, spaces included, is the button's name.
                Button button = Find<Button>(words[1], rest);
                // Hidden or non-interactable buttons refuse the tap, as a player's screen would.
                if (button == null || !button.gameObject.activeInHierarchy || !button.interactable)
                {
                    return $"{rest} can't be tapped now\n";
                }
                button.onClick?.Invoke();
                return "";
            case "menu" when words.Length > 2:
                return Menu(words[1], rest);
            case "show":
                // With no scene named, every scene is shown in dictionary order; an unknown name
                // prints nothing.
                return string.Concat(scenes.Keys.Where(x => words.Length == 1 || x == words[1]).Select(Show));
            case "quit":
                Application.Quit();
                return "";
            default:
                return "lines: host | phone | type <scene> <field> <text> | tap <scene> <button> | menu <scene> <item> | show [scene] | wait <seconds> | quit\n";
        }
    }

    /// <summary>
    /// The named component in the scene, on screen or not.
    /// </summary>
    public T Find<T>(string _scene, string _name) where T : Component
    {
        // Returns the first match in creation order, which matters where names repeat: on the TV,
        // "Player1" finds the waiting page's label before the proposition page's. Gives null for
        // an unknown scene.
        return scenes.TryGetValue(_scene, out GameObject root) ? Tree(root).Where(x => x.name == _name).Select(x => x.GetComponent<T>()).FirstOrDefault(x => x != null) : null;
    }

    /// <summary>
    /// The editor's context menu: runs the [ContextMenu] method of that item on a component of the
    /// scene, or on the PromptList asset, with default values for any parameters.
    /// </summary>
    string Menu(string _scene, string _item)
    {
        // Scene components come first and the PromptList last, so a scene component wins when both
        // have the item; an unknown scene leaves only the PromptList.
        IEnumerable<object> targets = scenes.TryGetValue(_scene, out GameObject root) ? Tree(root).SelectMany(x => x.GetComponents<MonoBehaviour>()) : Enumerable.Empty<object>();
        foreach (object target in targets.Append(promptList))
        {
            // Private methods declared on base classes are not returned by GetMethods, so only
            // their public or protected versions are found.
            MethodInfo method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(x => x.GetCustomAttribute<ContextMenuAttribute>()?.menuItem == _item);
            if (method != null)
            {
                try
                {
                    // Parameters without a default get null, which reflection turns into a zeroed
                    // value for value types.
                    method.Invoke(target, method.GetParameters().Select(x => x.HasDefaultValue ? x.DefaultValue : null).ToArray());
                }
                catch (TargetInvocationException ex)
                {
                    // An exception thrown by the method is only logged; the line still succeeds,
                    // and only the first match runs.
                    Debug.LogException(ex.InnerException);
                }
                return "";
            }
        }
        return $"no menu item {_item}\n";
    }

    /// <summary>
    /// The scene's active pages, with what their labels, fields, buttons and images show.
    /// </summary>
    string Show(string _scene)
    {
        StringBuilder text = new StringBuilder($"[{_scene}]\n");
        // Pages are listed in tree order, and only while active in the hierarchy.
        foreach (GameObject page in Tree(scenes[_scene]).Where(x => pages.Contains(x) && x.activeInHierarchy))
        {
            text.Append($"  {page.name}\n");
            // Skip(1) drops the page itself.
            foreach (GameObject item in Tree(page).Skip(1).Where(x => x.activeInHierarchy))
            {
                // Only the first matching kind is reported, in the order label, field, image, raw
                // image. Line breaks in a label show as " / ".
                string shown = item.GetComponent<TextMeshProUGUI>() is TextMeshProUGUI label ? $": {label.text.Trim().Replace("\n", " / ")}{Tint(label.color)}"
                    : item.GetComponent<TMP_InputField>() is TMP_InputField field ? $" (field): {field.text}"
                    : item.GetComponent<Image>() is Image image ? $" (image{(image.sprite ? Picture(image.sprite.texture) : "")}){Tint(image.color)}"
                    : item.GetComponent<RawImage>() is RawImage picture ? $" (picture{(picture.texture ? Picture((Texture2D)picture.texture) : ", empty")})"
                    : null;
                // A bare button, such as "Join", is still listed so it can be found for "tap".
                if (shown != null || item.GetComponent<Button>() != null)
                {
                    // A direct child of the page (depth 1) gets four spaces, two more than the
                    // page name.
                    string depth = new string(' ', 2 * Depth(item, page) + 2);
                    string button = item.GetComponent<Button>() is Button tap ? (tap.interactable ? " [button]" : " [button, off]") : "";
                    text.Append($"{depth}{item.name}{button}{shown}\n");
                }
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// The size and a short fingerprint of the pixels, so that the same photo can be told apart on
    /// the TV and the phones.
    /// </summary>
    static string Picture(Texture2D _texture)
    {
        // Hashes only red, green and blue, so alpha does not change the print; the first two bytes
        // give four hex digits.
        byte[] print = System.Security.Cryptography.MD5.HashData(_texture.GetPixels32().SelectMany(x => new[] { x.r, x.g, x.b }).ToArray());
        return $" {_texture.width}x{_texture.height} #{Convert.ToHexString(print, 0, 2).ToLower()}";
    }

    static string Tint(Color _color)
    {
        // Only exact green or blue is named; any other color adds nothing.
        return _color.Equals(Color.green) ? " (green)" : _color.Equals(Color.blue) ? " (blue)" : "";
    }

    static int Depth(GameObject _item, GameObject _page)
    {
        int depth = 0;
        // The item must lie under the page; otherwise the walk passes the root to a null parent
        // and throws.
        for (Transform x = _item.transform; x != _page.transform; x = x.parent)
        {
            depth++;
        }
        return depth;
    }

    static IEnumerable<GameObject> Tree(GameObject _root)
    {
        // Lazy preorder walk: a parent comes before its children, and the tree is walked again on
        // each enumeration.
        return new[] { _root }.Concat(_root.transform.Cast<Transform>().SelectMany(x => Tree(x.gameObject)));
    }

    GameObject Tv()
    {
        GameObject root = new GameObject("tv");
        // The root stays inactive until every reference is set, since Unity wakes components only
        // when their object becomes active.
        root.SetActive(false);
        Child(root, "Firebase").AddComponent<FirebaseInitializer>();
        AudioManager audio = Child(root, "Audio").AddComponent<AudioManager>();
        audio.musicSource = audio.gameObject.AddComponent<AudioSource>();
        audio.sfxSource = audio.gameObject.AddComponent<AudioSource>();
        audio.musics.Add(new MusicByTitle { title = MusicTitle.TakingPicture, clip = new AudioClip { name = "taking picture music" } });
        audio.musics.Add(new MusicByTitle { title = MusicTitle.VotingSession, clip = new AudioClip { name = "voting music" } });
        Child(root, "PromptListLoader").AddComponent<PromptListLoader>().promptList = promptList;

        RoomManager room = Child(root, "RoomManager").AddComponent<RoomManager>();
        room.promptList = promptList;
        room.waitingForPlayersPage = Page(root, "waiting page");
        // Eight name slots on the waiting page, and eight more on the proposition page below.
        for (int i = 1; i <= 8; i++)
        {
            room.waitingForPlayersLabels.Add(Label(room.waitingForPlayersPage, $"Player{i}"));
        }
        room.roomCodeLabel = Label(room.waitingForPlayersPage, "RoomCode");
        room.playerJoinSFX = new AudioClip { name = "player join" };
        FunnyText funnyText = Label(room.waitingForPlayersPage, "FunnyText").gameObject.AddComponent<FunnyText>();
        funnyText.texts = new List<string> { "Smile, you're on camera!", "Phones out, everyone.", "The best photo wins nothing at all." };
        GameObject menu = Child(room.waitingForPlayersPage, "Menu");
        menu.AddComponent<Image>();
        menu.AddComponent<Menu>();
        CreditButton credits = Child(room.waitingForPlayersPage, "Credits").AddComponent<CreditButton>();
        credits.url = "https://example.org/credits";
        credits.gameObject.AddComponent<Button>().onClick = credits.OpenLink;
        ExitButton exit = Child(room.waitingForPlayersPage, "Exit").AddComponent<ExitButton>();
        exit.gameObject.AddComponent<Button>().onClick = exit.ExitGame;

        room.explanationPage = Page(root, "explanation page");
        room.explanationCounter = Label(room.explanationPage, "Counter");
        room.explanationTime = 4;
        room.counterSFX = new AudioClip { name = "counter" };

        room.waitingForPropositionsPage = Page(root, "proposition page");
        for (int i = 1; i <= 8; i++)
        {
            room.waitingForPropositionsLabels.Add(Label(room.waitingForPropositionsPage, $"Player{i}"));
        }
        room.propositionCounter = Label(room.waitingForPropositionsPage, "Counter");

        // The VotingPage component sits on the page object itself, so showing the page shows the
        // component's object.
        GameObject voting = Page(root, "voting page");
        room.votingPage = voting.AddComponent<VotingPage>();
        room.votingPage.promptList = promptList;
        room.votingPage.currentPromptLabel = Label(voting, "Prompt");
        room.votingPage.timerLabel = Label(voting, "Timer");
        room.votingPage.proposition1 = Frame(voting, "Proposition1");
        room.votingPage.proposition2 = Frame(voting, "Proposition2");

        root.SetActive(true);
        return root;
    }

    PropositionFrame Frame(GameObject _page, string _name)
    {
        PropositionFrame frame = Child(_page, _name).AddComponent<PropositionFrame>();
        frame.picture = Child(frame.gameObject, "Picture").AddComponent<RawImage>();
        frame.playerName = Label(frame.gameObject, "Owner");
        frame.playerGrid = Child(frame.gameObject, "Voters").transform;
        // Each call adds its own VoterSticker prefab under prefabs, so the TV gets one for each
        // proposition frame.
        VoterSticker sticker = Child(prefabs, "VoterSticker").AddComponent<VoterSticker>();
        sticker.playerNameLabel = Label(sticker.gameObject, "Name");
        frame.voterStickerPrefab = sticker.gameObject;
        return frame;
    }

    GameObject Phone(string _name)
    {
        GameObject root = new GameObject(_name);
        root.SetActive(false);
        Child(root, "Firebase").AddComponent<FirebaseInitializer>();
        Child(root, "PromptListLoader").AddComponent<PromptListLoader>().promptList = promptList;
        GameObject managers = Child(root, "Managers");
        GameManager game = managers.AddComponent<GameManager>();
        StorageManager storage = managers.AddComponent<StorageManager>();
        PhoneLoop loop = managers.AddComponent<PhoneLoop>();

        // The loop and the game manager hold the same page object, so a page switched by either is
        // seen by both.
        loop.homeConnection = game.HomeConnection = Page(root, "HomeConnection");
        game.playerNameField = Child(game.HomeConnection, "Name").AddComponent<TMP_InputField>();
        game.nameError = Label(game.HomeConnection, "NameError");
        // Error labels start hidden and only appear when the game turns them on.
        game.nameError.gameObject.SetActive(false);
        game.roomCodeField = Child(game.HomeConnection, "Code").AddComponent<TMP_InputField>();
        game.roomError = Label(game.HomeConnection, "CodeError");
        game.roomError.gameObject.SetActive(false);
        game.submitNewPlayer = Button(game.HomeConnection, "Join", game.OnClickSubmitSignIn);

        loop.WaitingRoom = game.WaitingRoom = Page(root, "WaitingRoom");
        game.listPlayersUI = Label(game.WaitingRoom, "Players");
        game.submitStartGame = Button(game.WaitingRoom, "Start", game.StartGame).gameObject;
        // The Start button is hidden until the game shows it.
        game.submitStartGame.SetActive(false);

        loop.BeforeStart = game.BeforeStart = Page(root, "BeforeStart");
        game.counterExplanation = Label(game.BeforeStart, "Counter");

        loop.TakePicture = game.TakePicture = Page(root, "TakePicture");
        CameraManager camera = game.TakePicture.AddComponent<CameraManager>();
        QuestionHandler question = game.TakePicture.AddComponent<QuestionHandler>();
        question.managers = managers;
        question.promptList = promptList;
        question.explainText = Label(game.TakePicture, "Prompt");
        camera.photoBox = Child(game.TakePicture, "Photo").AddComponent<RawImage>();
        camera.freezeButton = Button(game.TakePicture, "Freeze", camera.WebcamStop);
        camera.resumeButton = Button(game.TakePicture, "Resume", camera.WebcamResume);
        Button(game.TakePicture, "Switch", camera.WebcamChange);
        Button(game.TakePicture, "Submit", question.OnSubmitButton);
        game.counterMakeProposition = Label(game.TakePicture, "Counter");
        storage.cameraManager = camera;

        loop.VotePicture = game.VotePicture = Page(root, "VotePicture");
        PropositionDownload download = game.VotePicture.AddComponent<PropositionDownload>();
        download.gameManager = game;
        download.storageManager = storage;
        // Makes Vote0 and Vote1. Each lambda captures its own i from Select, so a tap passes 0 or
        // 1. The Image added to each button is what btns holds.
        download.btns = new[] { 0, 1 }.Select(i => Button(game.VotePicture, $"Vote{i}", () => game.OnClickProposition(i)).gameObject.AddComponent<Image>()).ToArray();

        loop.WaitingOtherPlayers = game.WaitingOtherPlayers = Page(root, "WaitingOtherPlayers");
        loop.EndGame = game.EndGame = Page(root, "EndGame");
        Button(game.EndGame, "SamePlayers", game.onClickSamePlayers);
        Button(game.EndGame, "NewPlayers", game.onClickNewPlayers);

        root.SetActive(true);
        return root;
    }

    GameObject Page(GameObject _root, string _name)
    {
        // A page starts inactive and is registered so Show treats it as a page.
        GameObject page = Child(_root, _name);
        page.SetActive(false);
        pages.Add(page);
        return page;
    }

    static GameObject Child(GameObject _parent, string _name)
    {
        GameObject child = new GameObject(_name);
        child.transform.SetParent(_parent.transform);
        return child;
    }

    static TextMeshProUGUI Label(GameObject _parent, string _name)
    {
        return Child(_parent, _name).AddComponent<TextMeshProUGUI>();
    }

    static Button Button(GameObject _parent, string _name, Action _onClick)
    {
        Button button = Child(_parent, _name).AddComponent<Button>();
        // Assignment replaces any earlier handler rather than adding one.
        button.onClick = _onClick;
        return button;
    }
}
