// Stand-in for the Android local notifications plug-in: scheduled notifications are kept in a list
// (read-only view for tests) and printed; a one-shot notification counts as delivered once its
// delay has passed, and ClearNotifications drops the delivered ones.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class LocalNotification
{
    public sealed class Scheduled
    {
        public int Id { get; internal set; }
        public TimeSpan Delay { get; internal set; }
        public TimeSpan? Repeat { get; internal set; }
        public string Title { get; internal set; }
        public string Message { get; internal set; }
        public DateTime Due { get; internal set; }
    }

    static readonly List<Scheduled> _list = new List<Scheduled>();

    static LocalNotification()
    {
        EngineHost.Resetting += () => _list.Clear();
    }

    // Stand-in only: what is scheduled now, in scheduling order.
    public static IReadOnlyList<Scheduled> Notifications
    {
        get { return _list.AsReadOnly(); }
    }

    public static void SendNotification(int id, TimeSpan delay, string title, string message, Color32 bgColor, bool sound = true, bool vibrate = true, bool lights = true, string bigIcon = "", string soundName = null)
    {
        Add(id, delay, null, title, message);
    }

    public static void SendRepeatingNotification(int id, TimeSpan delay, TimeSpan timeout, string title, string message, Color32 bgColor, bool sound = true, bool vibrate = true, bool lights = true, string bigIcon = "", string soundName = null)
    {
        Add(id, delay, timeout, title, message);
    }

    static void Add(int id, TimeSpan delay, TimeSpan? repeat, string title, string message)
    {
        _list.RemoveAll(n => n.Id == id);
        _list.Add(new Scheduled { Id = id, Delay = delay, Repeat = repeat, Title = title, Message = message, Due = DateTime.Now + delay });
        Debug.Log("Notification> scheduled " + id + " in " + delay + (repeat.HasValue ? " every " + repeat.Value : "") + ": " + title + " / " + message);
    }

    public static void CancelNotification(int id)
    {
        if (_list.RemoveAll(n => n.Id == id) > 0)
        {
            Debug.Log("Notification> cancelled " + id);
        }
    }

    public static void ClearNotifications()
    {
        int cleared = _list.RemoveAll(n => n.Repeat == null && n.Due <= DateTime.Now);
        if (cleared > 0)
        {
            Debug.Log("Notification> cleared " + cleared + " delivered");
        }
    }
}
