/*
 * Wraps log entries for display. HistoryItem pairs a LogEntry with a bindable visibility flag,
 * marks SMS and mail service requests, and does a text match over the entry's fields.
 * StringLogEntryGrouping turns a LINQ group of these items into a list that keeps the group's key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadaRio.API;
using QuadaRio.Model;
using QuadaRio.Services;
using Xamarin.Forms;

namespace QuadaRio.ViewModels.SiteVM
{
    /// <summary>
    /// Copies the items of an existing grouping into the list and carries its key over, so the
    /// group can be indexed and enumerated repeatedly.
    /// </summary>
    public class StringLogEntryGrouping : List<HistoryItem>, IGrouping<string, HistoryItem>
    {
        public string Key { get; set; }

        public StringLogEntryGrouping(IGrouping<string, HistoryItem> other) : base(other)
        {
            Key = other.Key;
        }
    }


    public class HistoryItem : BindableObject
    {
        public LogEntry Entry { get; }
        public bool IsServiceEntry { get; }

        public HistoryItem(LogEntry entry)
        {
            Entry = entry;
            // Only the two service-request log types set this flag; every other type leaves it
            // false.
            IsServiceEntry = Entry.Type == LogType.SmsServiceRequest || Entry.Type == LogType.MailServiceRequest;
        }

        /// <summary>
        /// Defaults to true, so a new item counts as visible until a filter sets it otherwise.
        /// </summary>
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(HistoryItem), true, BindingMode.OneWay);
        public bool IsVisible
        {
            get => (bool)GetValue(IsVisibleProperty);
            set => SetValue(IsVisibleProperty, value);
        }

        /// <summary>
        /// Only the entry fields are lowercased, so the caller must pass lowercase text for the
        /// match to ignore case; any single field containing the text is enough.
        /// </summary>
        public bool MatchesText(string text)
        {
            return Entry.AddressName.ToLowerInvariant().Contains(text) ||
                Entry.User.ToLowerInvariant().Contains(text) ||
                Entry.Info.ToLowerInvariant().Contains(text) ||
                Entry.TypeText.ToLowerInvariant().Contains(text);
        }
    }
}
