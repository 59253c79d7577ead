using Godot;
using System.Collections.Generic;
using Kingdom.Shared;

/// <summary>
/// Unread counts behind the World and Alliance chat tab badges. The newest message id read on each
/// tab is kept per player in user://chat_unread.cfg, so messages that arrived while the player was
/// away count as unread after the next login.
/// </summary>
public class ChatUnreadState
{
	private const string StatePath = "user://chat_unread.cfg";

	private readonly Dictionary<ChatUnreadTab, int> _lastReadId = new();
	private readonly Dictionary<ChatUnreadTab, int> _newestSeenId = new();
	private readonly Dictionary<ChatUnreadTab, int> _unread = new();

	/// <summary>Player whose read marks are loaded; 0 when none (before login, after a disconnect).</summary>
	public int PlayerId { get; private set; }

	public int GetUnread(ChatUnreadTab tab) => _unread.TryGetValue(tab, out var n) ? n : 0;

	/// <summary>
	/// Loads the read marks of this player. Returns false when they are already loaded, so repeated
	/// state syncs keep the counts.
	/// </summary>
	public bool LoadForPlayer(int playerId)
	{
		if (playerId <= 0 || playerId == PlayerId) return false;
		Reset();
		PlayerId = playerId;
		var cfg = new ConfigFile();
		if (cfg.Load(StatePath) == Error.Ok)
		{
			foreach (ChatUnreadTab tab in System.Enum.GetValues(typeof(ChatUnreadTab)))
			{
				int id = cfg.GetValue(Section, tab.ToString(), 0).AsInt32();
				_lastReadId[tab] = id;
				_newestSeenId[tab] = id;
			}
		}
		return true;
	}

	/// <summary>
	/// Counts a message that arrived live. The player's own messages, and any message on a tab the
	/// player is looking at, are read at once.
	/// </summary>
	public void RecordLiveMessage(ChatUnreadTab tab, ChatMessageDto msg, bool tabVisible)
	{
		if (msg == null) return;
		int lastRead = _lastReadId.TryGetValue(tab, out var r) ? r : 0;
		if (msg.Id > 0 && msg.Id <= lastRead) return;
		if (msg.Id > (_newestSeenId.TryGetValue(tab, out var seen) ? seen : 0)) _newestSeenId[tab] = msg.Id;

		if (tabVisible || (PlayerId > 0 && msg.SenderId == PlayerId))
		{
			MarkRead(tab);
			return;
		}
		_unread[tab] = GetUnread(tab) + 1;
	}

	/// <summary>
	/// Recounts a tab from a fetched history: every message newer than the read mark that someone
	/// else sent is unread.
	/// </summary>
	public void ReconcileHistory(ChatUnreadTab tab, IEnumerable<ChatMessageDto> history)
	{
		if (history == null) return;
		int lastRead = _lastReadId.TryGetValue(tab, out var r) ? r : 0;
		int newest = _newestSeenId.TryGetValue(tab, out var seen) ? seen : 0;
		int unread = 0;
		foreach (var msg in history)
		{
			if (msg == null) continue;
			if (msg.Id > newest) newest = msg.Id;
			if (msg.Id > lastRead && msg.SenderId != PlayerId && !msg.IsDeleted) unread++;
		}
		_newestSeenId[tab] = newest;
		_unread[tab] = unread;
	}

	/// <summary>Marks everything seen on the tab as read and saves the mark for this player.</summary>
	public void MarkRead(ChatUnreadTab tab)
	{
		_unread[tab] = 0;
		int newest = _newestSeenId.TryGetValue(tab, out var seen) ? seen : 0;
		if (newest <= (_lastReadId.TryGetValue(tab, out var r) ? r : 0)) return;
		_lastReadId[tab] = newest;
		if (PlayerId <= 0) return;

		var cfg = new ConfigFile();
		cfg.Load(StatePath);
		cfg.SetValue(Section, tab.ToString(), newest);
		cfg.Save(StatePath);
	}

	/// <summary>Forgets the counts and the loaded player (logout or disconnect); the saved marks stay.</summary>
	public void Reset()
	{
		_lastReadId.Clear();
		_newestSeenId.Clear();
		_unread.Clear();
		PlayerId = 0;
	}

	private string Section => "player_" + PlayerId;
}
