/*
 * Holds a fixed list of ten Persian encouragement messages and returns one chosen at random.
 */
using System;
using System.Collections.Generic;

namespace ClinicManager.Core.Models
{
    /// <summary>
    /// Warm wording for employees.
    /// </summary>
    public static class MyAccountEncouragements
    {
        public static readonly IReadOnlyList<string> All = new[]
        {
            "کاری که هر روز انجام می‌دهید، برای کسانی که به این مرکز می‌آیند اهمیت دارد.",
            "نظم امروز شما، آرامش فردای کلینیک است.",
            "هر پرونده‌ای که مرتب نگه می‌دارید، یک نگرانی کمتر برای همکارانتان است.",
            "وقت گذاشتن برای جزئیات، همان چیزی است که کار حرفه‌ای را از کار معمولی جدا می‌کند.",
            "لازم نیست همه چیز امروز تمام شود؛ یک قدم درست کافی است.",
            "حضور منظم شما بیش از آنکه فکر کنید دیده می‌شود.",
            "کیفیت کار تیم، جمع تلاش‌های کوچک هر روز شماست.",
            "اگر امروز سخت گذشت، همین که ادامه دادید ارزش دارد.",
            "یاد گرفتن و بهتر شدن، بخشی از کار است، نه چیزی جدا از آن.",
            "قدردان وقتی هستیم که برای این مجموعه می‌گذارید."
        };

        public static string Pick(Random? random = null)
        {
            // Uses the shared Random instance when none is passed; a seeded Random makes the
            // choice repeatable.
            var r = random ?? Random.Shared;
            // Next(All.Count) yields an index from 0 to 9, so any of the ten messages can be
            // returned.
            return All[r.Next(All.Count)];
        }
    }
}
