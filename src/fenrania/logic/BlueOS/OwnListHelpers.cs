/*
 * Resizes lists of value objects to a target count, attaching a ValueSet handler to each item
 * added and detaching it from each one removed. ConnectListToCounter applies that resize once,
 * then again whenever an int count parameter is set. GetValueObjectCreator builds the item
 * factory, and LocalizePrefix turns such item names into localized labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using LogicModule.ObjectModel.TypeSystem;
using LogicModule.Nodes.Helpers;
using LogicModule.ObjectModel;

// ReSharper disable once CheckNamespace
namespace fenrania.logic.BlueOS
{
    public static class OwnListHelpers
    {
        public static void UpdateListLength<T>(IList<T> list, int newCount, Func<int, IValueObject> creator, EventHandler<ValueChangedEventArgs> handler = null) where T : IValueObject
        {
            if(list == null)
                throw new ArgumentNullException("list");

            if (creator == null)
                throw new ArgumentNullException("creator");

            var diff = (newCount - list.Count);

            // Add
            if (diff > 0)
            {
                // Indices continue from the current count, so growing from 3 to 5 calls creator(3)
                // and creator(4).
                for (int i = list.Count; i < newCount; ++i)
                {
                    var newInput = (T)creator(i);
                    if (handler != null)
                        newInput.ValueSet += handler;
                    list.Add(newInput);
                }
            }
            // Remove
            else
            {
                // The loop runs -diff times, so shrinking from 5 to 2 gives diff -3 and drops the
                // last three items, while diff 0 removes nothing.
                for (int i = 0; i > diff; --i)
                {
                    var lastInput = list[list.Count - 1];
                    if (handler != null)
                        lastInput.ValueSet -= handler;
                    list.Remove(lastInput);
                }
            }
        }

        public static void ConnectListToCounter<T>(IList<T> list, ValueObject<int> countParameter, Func<int, IValueObject> creator, EventHandler<ValueChangedEventArgs> handler, Action listLengthChangedCallback = null) where T : IValueObject
        {
            if (countParameter == null)
                throw new ArgumentNullException("countParameter");
            // Setup initial list
            UpdateListLength(list, countParameter, creator, handler);

            // and subscribe to updates
            countParameter.ValueSet += (s,e) =>
            {
                // This subscription is never removed, and the callback runs after every set, even
                // when the length stays the same.
                UpdateListLength(list, countParameter, creator, handler);
                if(listLengthChangedCallback != null)
                    listLengthChangedCallback();
            };
        }

        [CLSCompliant(false)]
        public static Func<int, IValueObject> GetValueObjectCreator(this ITypeService typeService, string portType, string prefix, bool? defaultValue = null)
        {
            // Names are one-based, so index 0 with prefix "Input" yields "Input1".
            return (index => typeService.CreateValueObject(portType, prefix + (index + 1).ToString(CultureInfo.InvariantCulture), defaultValue));
        }

        public static string LocalizePrefix(this ResourceManager resourceManager, CultureInfo culture, string prefix, string key)
        {
            // Returns null when the key lacks the prefix or no resource exists; otherwise key
            // "Input3" with localized prefix "Entrada" gives "Entrada 3", with no extra space
            // added if the text already ends in one.
            if (!key.StartsWith(prefix))
                return null;
            var rest = key.Substring(prefix.Length);
            var localized = resourceManager.GetString(prefix, culture);
            if (localized == null)
                return null;

            return localized.EndsWith(" ") ? (localized + rest) : String.Format("{0} {1}", localized, rest);
        }
    }
}
