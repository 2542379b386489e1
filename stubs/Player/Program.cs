// The start: what the Unity player does for this game, and no more. It points the persistent data path at the folder given,
// serves content/ as the text assets Unity would have imported (through the game's own ResourceList and ResourceManager),
// writes the player log (Player.log, the last run's kept as Player-prev.log), loads the first scene, lets the game's
// persistent objects come up through their own accessors, runs the game's console on standard input with the frame loop,
// and quits through Application.Quit at end of input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommandTerminal;
using NorviVan;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;

public static class Program
{
	static StreamWriter log;

	static int Main(string[] args)
	{
		if (args.Length < 1)
		{
			Console.Error.WriteLine("usage: Player <data folder>");
			return 2;
		}
		Debug.sink = (type, text) =>
		{
			var entry = (type == LogType.Log ? "" : type + ": ") + text;
			Console.WriteLine(entry);
			log?.WriteLine(entry);
		};
		Terminal.Buffer.Logged += item => Console.WriteLine(item.type == TerminalLogType.Input ? "> " + item.message : item.message);
		Start(args[0]);
		string line;
		while ((line = Console.ReadLine()) != null)
		{
			if (line.Trim().Length == 0) continue;
			Terminal.Run(line);
			FrameLoop.RunUntil(() => false, 10);
		}
		return Quit() ? 0 : 1;
	}

	/// <summary>Starts the game on a data folder: content served, first scene loaded, persistent objects up, console ready.</summary>
	public static void Start(string dataFolder)
	{
		Directory.CreateDirectory(dataFolder);
		Application.persistentDataPath = Path.GetFullPath(dataFolder);
		// The player's log: the last run's Player.log becomes Player-prev.log, this run's lines go to Player.log.
		var logPath = Application.consoleLogPath;
		if (File.Exists(logPath)) File.Move(logPath, Path.Combine(Path.GetDirectoryName(logPath), "Player-prev.log"), true);
		log = new StreamWriter(logPath) { AutoFlush = true };
		ServeContent(Path.Combine(AppContext.BaseDirectory, "content"));
		SceneManager.LoadScene("MainMenu");
		// The persistent objects of the first scene, created as the game creates them on first use.
		_ = SaveProcessor.instance;
		Profile.getInstance();
		Debug.Log($"Content: {GameData.instance.combatData.units.items.Length} units, {GameData.instance.combatData.abilities.Length} abilities");
		FrameLoop.Step();
		Terminal.Shell.RegisterCommands();
	}

	/// <summary>Quits through Application.Quit and runs frames until the game's quit handling lets it go.</summary>
	public static bool Quit()
	{
		Application.Quit();
		return FrameLoop.RunUntil(() => Application.hasQuit, 60 * 60);
	}

	/// <summary>Serves every file under content/ as a text asset whose id is its path without the extension, kept across scene loads.</summary>
	static void ServeContent(string root)
	{
		var folders = new List<ResourceList.AssetFolder<TextAsset>>();
		foreach (var dir in Directory.GetFiles(root, "*", SearchOption.AllDirectories).GroupBy(Path.GetDirectoryName))
		{
			var folder = Path.GetRelativePath(root, dir.Key).Replace('\\', '/');
			var assets = dir.Select(f => new TextAsset(File.ReadAllText(f)) { name = Path.GetFileNameWithoutExtension(f) }).ToArray();
			folders.Add(new ResourceList.AssetFolder<TextAsset> { folder = folder, data = assets });
		}
		var list = ScriptableObject.CreateInstance<ResourceList>();
		list.textAssets = folders.ToArray();
		list.audioClips = new ResourceList.AssetFolder<AudioClip>[0];
		list.prefabs = new ResourceList.AssetFolder<GameObject>[0];
		list.sprites = new ResourceList.AssetFolderSprite[0];

		var go = new GameObject("Resources");
		go.AddComponent<ResourceManager>().fixedSources = new ScriptableResourceSource[] { list };
		UnityEngine.Object.DontDestroyOnLoad(go);

		var strings = Path.Combine(root, "Localization", "Strings.xml");
		if (File.Exists(strings))
			LocalizationSettings.StringDatabase.GetTable(LocalizationSettings.StringDatabase.DefaultTable).LoadXml(File.ReadAllText(strings));
	}
}
