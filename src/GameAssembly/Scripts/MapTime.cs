/*
 * Keeps in-game time as one running count of minutes since day 0, with the day number stored
 * beside it, and derives clock time, night state and day progress from that count with modulo
 * arithmetic. AddTime and StartNextDay move the count forward and keep day in step with it, while
 * Write and Read save and load the two integers in the same order.
 */
using UnityEngine;
using System.IO;

namespace NorviVan
{
    public class MapTime : IIxnenexSerializable
    {
        /// <summary>
        /// Absolute minutes since the start of day 0, not minutes within today; every per-day value
        /// is taken from it with % MINUTES_IN_A_DAY.
        /// </summary>
        public int currentMinute;
        public int day;
        private const int MINUTES_IN_AN_HOUR = 60;
        private const int MINUTES_IN_A_DAY = 1440;
        private const int NIGHT_TIME_MINUTES_EVENING = 1200;

        private const int NIGHT_TIME_MINUTES_MORNING = 420;
        
        public const int STARTING_HOUR = 7;

        public MapTime()
        {
            
        }

        public MapTime(int day, int hour, int minute)
        {
            // Example: day 2, hour 7, minute 30 gives 2*1440 + 420 + 30 = 3330.
            currentMinute = day * MINUTES_IN_A_DAY + hour * MINUTES_IN_AN_HOUR + minute;
            this.day = day;
        }
        
        // Start a new day
        public void StartNextDay(int startingHour = STARTING_HOUR)
        {
            day++;
            currentMinute = MINUTES_IN_A_DAY * day + startingHour * MINUTES_IN_AN_HOUR;
        }
        
        // Check if we're in night time.
        public bool isNight()
        {
            int timeToday = currentMinute % MINUTES_IN_A_DAY;
            // Night is before 07:00 or after 20:00; minute 1200 itself still counts as day.
            return timeToday < NIGHT_TIME_MINUTES_MORNING || timeToday > NIGHT_TIME_MINUTES_EVENING;
        }
        
        // 0 for day start, 1 for day end
        public float currentDayProgress()
        {
            return (currentMinute % MINUTES_IN_A_DAY) / (float)MINUTES_IN_A_DAY;
        }

        // Gets a string to be printed on the map screen.
        public string GetTimeFormat()
        {
            // Example: 3330 gives hour 55 % 24 = 7 and minute 30, which prints as "07:30".
            int hour = (currentMinute / MINUTES_IN_AN_HOUR) % 24, minute = currentMinute % MINUTES_IN_AN_HOUR;
            string output = "";
            if (hour < 10)
                output = "0" + hour;
            else
                output = "" + hour;
            if (minute < 10)
                output = output + ":0" + minute;
            else
                output = output + ":" + minute;
            return output;
        }

        // Add amount of minutes to the current time
        public void AddTime(int minutes)
        {
            currentMinute += minutes;
            // day is recomputed from the total, so adding time past the end of a day rolls the day
            // number over.
            day = currentMinute/MINUTES_IN_A_DAY;
        }
    
        public void Write(BinaryWriter writer)
        {
            // Read must take the fields back in this same order.
            writer.Write(currentMinute);
            writer.Write(day);
        }

        public void Read(BinaryReader reader, int saveVer)
        {
            currentMinute = reader.ReadInt32();
            day = reader.ReadInt32();
        }

        public override bool Equals(object obj)
        {
            return obj is MapTime time &&
                   currentMinute == time.currentMinute &&
                   day == time.day;
        }
    }
}
