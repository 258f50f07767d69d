/*
 * Maps status ids to constructors that take a duration; Create looks up the id and builds a new
 * effect, and Register adds or replaces entries.
 */
using System;
using System.Collections.Generic;
using Phalanx.Core;

namespace Phalanx.Units
{
    /// <summary>
    /// Factory for creating StatusEffect instances by ID. Extensible via registration.
    /// </summary>
    public static class StatusEffectFactory
    {
        private static readonly Dictionary<string, Func<int, StatusEffect>> _registry =
            new Dictionary<string, Func<int, StatusEffect>>
        {
            { "exhausted",      d => new ExhaustedEffect(d) },
            { "raised_shield",  d => new RaisedShieldEffect(d) },
        };

        /// <summary>
        /// Indexer assignment overwrites an existing id, including either built-in one.
        /// </summary>
        public static void Register(string id, Func<int, StatusEffect> factory) =>
            _registry[id] = factory;

        public static StatusEffect Create(string id, int duration)
        {
            // Lookup is case-sensitive, so "Exhausted" does not match the lowercase key.
            if (_registry.TryGetValue(id, out var factory))
                return factory(duration);

            UnityEngine.Debug.LogWarning($"[StatusEffectFactory] Unknown status ID: '{id}'");
            // An unknown id logs a warning and returns null instead of throwing.
            return null;
        }
    }
}
