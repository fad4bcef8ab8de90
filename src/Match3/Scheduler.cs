/*
 * Runs callbacks after a delay measured in game time, from a lazily created singleton. Schedule
 * stores each callback with an absolute due time in milliseconds, taken from the GameTime saved by
 * the last Update. It returns an increasing id that Remove uses to cancel the event. Update saves
 * the current time, calls each event whose due time has passed with its stored data, and removes
 * the called events after the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Match3
{
    /// <summary>
    /// for scheduling events in the future
    /// </summary>
    class Scheduler
    {
        private static Scheduler _Instance;
        private List<ScheduledEvent> _EventList = new List<ScheduledEvent>();
        private List<ScheduledEvent> _RemoveEventList = new List<ScheduledEvent>();
        /// <summary>
        /// Set by Update and read by Schedule, so Update must run at least once before the first
        /// Schedule call.
        /// </summary>
        private GameTime _CurrentTime;
        private int _EventId;

        private class ScheduledEvent
        {
            private double _Time;
            private int _EventId;
            private ScheduledEventDelegate _Delegate;
            private object _Data;

            public ScheduledEvent(int EventId, double Time, ScheduledEventDelegate SEDelegate, object Data)
            {
                _EventId = EventId;
                _Time = Time;
                _Delegate = SEDelegate;
                _Data = Data;
            }

            public double Time
            {
                get { return _Time; }
            }

            public int EventId
            {
                get { return _EventId; }
            }

            public ScheduledEventDelegate Delegate
            {
                get { return _Delegate; }
            }

            public object Data
            {
                get { return _Data; }
            }
        }

        // constructor not used, singleton
        private Scheduler() { }

        public static Scheduler Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new Scheduler();
                }

                return _Instance;
            }
        }

        public int Schedule(int deltaTime, ScheduledEventDelegate methodToCall, object data)
        {
            _EventId++;

            // The due time is absolute: scheduling 500 ms when total game time is 2000 ms gives
            // 2500 ms.
            double targetTime = _CurrentTime.TotalGameTime.TotalMilliseconds + deltaTime;
            ScheduledEvent sEvent = new ScheduledEvent(_EventId , targetTime, methodToCall, data);

            _EventList.Add(sEvent);

            return _EventId;
        }

        public bool Remove(int EventId)
        {
            int i = 0;

            // Linear search. If no id matches, i ends equal to Count and nothing is removed.
            for (i=0; i<_EventList.Count; i++)
            {
                if (_EventList[i].EventId == EventId)
                {
                    break;
                }
            }

            if (i<_EventList.Count)
            {
                _EventList.RemoveAt(i);
                return true;
            }
            else
            {
                return false;
            }
        }

        public void Update(GameTime gameTime)
        {
            _CurrentTime = gameTime;

            // any events left ?
            if (_EventList.Count == 0) return;

            // find events that are due
            _RemoveEventList.Clear();

            for (int i = 0; i < _EventList.Count; i++)
            {
                // The comparison is strictly earlier than now, so an event due exactly at the
                // current time runs on a later frame. Due events run in the order they were
                // scheduled.
                if (_EventList[i].Time < _CurrentTime.TotalGameTime.TotalMilliseconds)
                {
                    _RemoveEventList.Add(_EventList[i]);

                    // call method
                    _EventList[i].Delegate(_EventList[i].Data);
                }
            }

            // remove events that have been exectued
           
            for (int i = 0; i < _RemoveEventList.Count; i++)
            {
                // Removal happens after all calls, so that removals do not shift indices during
                // the loop over _EventList.
                _EventList.Remove(_RemoveEventList[i]);
            }
        }

        public delegate void ScheduledEventDelegate(object DataToSend);
    }
}
