/*
 * Inspects the delegates behind an object's event through reflection, by reading the backing field
 * in which a field-like event stores its handlers. GetField finds that field by name on the
 * object's type or its base types and accepts it only if it holds a delegate. TryGetInvocationList
 * reads the field and splits the delegate into its handlers, GetInvocationList turns a missing
 * field into an exception, and IsSubscriber checks whether any handler belongs to a given object.
 * Events declared with explicit add and remove accessors usually have no field of that name and
 * are reported as not found.
 */
using System;
using System.Reflection;

namespace Common
{
    /// <summary>
    /// Provides utility methods for accessing private events.
    /// </summary>
    public static class EventUtilities
    {
        /// <summary>
        /// is your object really subscribing the event of the other
        /// guy? (by using reflection and events we are able to subscribe
        /// anytime to any event)
        /// </summary>
        /// <param name="eventName">the event's name</param>
        /// <param name="eventOwner">the event's owner object</param>
        /// <param name="subscriber">the potential subscriber object</param>
        /// <returns>true if really subscribing</returns>
        public static bool IsSubscriber(
            string eventName, object eventOwner, object subscriber)
        {
            bool retValue = false;
            // A missing field throws InvalidOperationException here; an event without subscribers
            // gives null and therefore false.
            Delegate[] list = GetInvocationList(eventName, eventOwner);
            if (list != null)
            {
                foreach (Delegate eventDel in list)
                {
                    // Reference comparison on the handler's target object. Handlers on static
                    // methods have a null Target, so passing null as subscriber matches them. The
                    // loop checks every handler even after a match.
                    if (eventDel.Target == subscriber)
                    {
                        retValue = true;
                    }
                }
            }
            return retValue;
        }

        /// <summary>
        /// returns a invocation list of events, so that you can access
        /// each subscriber object to see what it is. if you want to know why
        /// this is needed: because of the special LargeChangeEvent...
        /// </summary>
        /// <param name="eventName">name of the event</param>
        /// <param name="obj">object where the event is owned</param>
        /// <returns>each signleon subscriber in a linear list</returns>
        public static Delegate[] GetInvocationList(string eventName, object obj)
        {
            bool success;
            // success is false only when no delegate field of that name exists.
            Delegate[] ret = TryGetInvocationList(eventName, obj, out success);
            if (success)
            {
                // A null ret here still means success: the field exists but has no handlers
                // attached.
                return ret;
            }
            else
            {
                // The exception carries no message.
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// support function to automatically clear all event subscriptions
        /// that are active for an object. we have cases where we are perhaps
        /// not able to remove all the event subscribers, to avoid leaking
        /// references this method does as the name states clear all invocation 
        /// list from all subscribers of a given object.
        /// </summary>
        /// <param name="eventName">the object's event we intent to clear</param>
        /// <param name="obj">the object we are about</param>
        /// <returns>true if we are succussful</returns>
        /// <exception cref="System.ArgumentNullException">
        /// invalid object or event name
        /// </exception>
        private static bool ClearInvocationList(string eventName, object obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }
            if (eventName == null)
            {
                throw new ArgumentNullException("eventName");
            }

            FieldInfo evt = GetField(eventName, obj.GetType());
            if (evt == null)
            {
                return false;
            }
            // evil but works, so we set the field to null, which
            // yields in removing all subscribe delegates from the
            // event so it does not destroy our gc operations as well...
            evt.SetValue(obj, null);
            return true;
        }

        /// <summary>
        /// returns a invocation list of events, so that you can access
        /// each subscriber object to see what it is. if you want to know why
        /// this is needed: because of the special LargeChangeEvent... we
        /// change the target of the delegate (hence the item method) in 
        /// ARCS ListBox.
        /// </summary>
        /// <param name="eventName">name of the event</param>
        /// <param name="obj">object where the event is owned</param>
        /// <param name="success">
        /// false if we had any problems getting the invocation list
        /// </param>
        /// <returns>each signleon subscriber in a linear list</returns>
        /// <exception cref="System.ArgumentNullException">
        /// invalid object or event name
        /// </exception>
        private static Delegate[] TryGetInvocationList(string eventName, 
                                                      object obj, 
                                                      out bool success)
        {
            success = false;
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }
            if (eventName == null)
            {
                throw new ArgumentNullException("eventName");
            }
            FieldInfo evt = GetField(eventName, obj.GetType());
            if (evt == null)
            {
                return null;
            }
            // success is set before the value is read, so an event with no handlers counts as
            // found and returns null below.
            success = true;
            // The field holds the combined delegate of all handlers, or null when none are
            // attached.
            MulticastDelegate mcd = evt.GetValue(obj) as MulticastDelegate;
            if (mcd == null)
            {
                return null;
            }
            // Handlers come back in the order they were added.
            return mcd.GetInvocationList();
        }

        /// <summary>
        /// internal support function to gain access to the event.
        /// </summary>
        /// <param name="eventName">name of the event</param>
        /// <param name="type">type of the event</param>
        /// <returns>event as interface</returns>
        private static FieldInfo GetField(string eventName, Type type)
        {
            // A field-like event is backed by a private field of the same name, which NonPublic |
            // Instance reaches; FlattenHierarchy affects only static members.
            FieldInfo evt = type.GetField(eventName, 
                BindingFlags.NonPublic | 
                BindingFlags.Instance | 
                BindingFlags.Public | 
                BindingFlags.FlattenHierarchy);
            if (evt == null)
            {
                // A private field of a base class is found only on that class, so the base is
                // asked next.
                return (type.BaseType == null) ? null : GetField(eventName, type.BaseType);
            }

            // If a field matches the name but holds no delegate, the search ends with null and
            // base types are not searched further.
            Type fieldType = evt.FieldType;

            // casting to multicast to avoid stackoverflow cause of == or !=
            // overload in the delegate classes. works this way
            if (fieldType == typeof(MulticastDelegate))
            {
                return evt;
            }
            // Every concrete delegate type derives from MulticastDelegate, so this accepts any
            // event handler field.
            if (fieldType.IsSubclassOf(typeof(MulticastDelegate)))
            {
                return evt;
            }

            return null;
        }
    }
}
