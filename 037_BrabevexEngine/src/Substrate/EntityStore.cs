using System;
using System.Collections.Generic;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Substrate
{
    /// <summary>
    /// Manages entities and aliases.
    /// </summary>
    public sealed class EntityStore
    {
        private readonly Dictionary<TokenId, EntityId> _byCanonical = new();
        private readonly Dictionary<TokenId, EntityId> _byAlias = new();
        private readonly List<Entity> _entities = new();

        // Alias → evidence source kind, used to classify aliases when projecting the
        // store into its public form.
        private readonly Dictionary<TokenId, SourceKind> _aliasSource = new();

        public int Count => _entities.Count;

        public bool IsEmpty => _entities.Count == 0;

        public EntityId Register(TokenId canonical)
        {
            if (_byCanonical.TryGetValue(canonical, out var existing))
                return existing;

            // Ids are 1-based and dense, so Value − 1 is the list index. Clear resets them, and
            // later ids then reuse earlier numbers.
            var id = new EntityId((uint)(_entities.Count + 1));
            _entities.Add(new Entity
            {
                Id = id,
                Canonical = canonical,
            });
            _byCanonical[canonical] = id;
            // The canonical also resolves through the alias map, so Resolve finds an entity by
            // either name.
            _byAlias[canonical] = id;
            return id;
        }

        public void AddAlias(EntityId entityId, TokenId alias)
        {
            if (entityId.IsNone) throw new ArgumentException("Cannot add alias to EntityId.None.", nameof(entityId));
            var index = (int)entityId.Value - 1;
            if (index < 0 || index >= _entities.Count)
                throw new ArgumentException($"Unknown entity id {entityId}.", nameof(entityId));

            // Re-adding the same alias is a no-op, and claiming an alias held by another entity
            // throws. A canonical is also in this map, so it cannot become another entity's alias.
            if (_byAlias.TryGetValue(alias, out var existing))
            {
                if (existing != entityId)
                    throw new InvalidOperationException($"Alias {alias} already resolves to {existing}.");
                return;
            }

            _entities[index].Aliases.Add(alias);
            _byAlias[alias] = entityId;
        }

        /// <summary>Moves an alias to the given entity, removing it from the alias list of
        /// whichever other entity it resolved to before.</summary>
        public void AddAliasOverride(EntityId entityId, TokenId alias)
        {
            if (entityId.IsNone) throw new ArgumentException("Cannot add alias to EntityId.None.", nameof(entityId));
            var index = (int)entityId.Value - 1;
            if (index < 0 || index >= _entities.Count)
                throw new ArgumentException($"Unknown entity id {entityId}.", nameof(entityId));
            if (_byAlias.TryGetValue(alias, out var current) && current != entityId)
            {
                var ci = (int)current.Value - 1;
                // Only the alias list is changed. If the alias was the other entity's canonical,
                // _byCanonical still points there.
                _entities[ci].Aliases.Remove(alias);
            }
            if (!_entities[index].Aliases.Contains(alias))
                _entities[index].Aliases.Add(alias);
            _byAlias[alias] = entityId;
        }

        /// <summary>Record what evidence kind justified an alias, so publication can
        /// classify it.</summary>
        public void RecordAliasSource(TokenId alias, SourceKind source)
            => _aliasSource[alias] = source;

        /// <summary>Every recorded alias whose source is public and whose reliability is at
        /// least <paramref name="minReliability"/>, as (canonical, alias, sourceReliability)
        /// triples. Aliases equal to their entity's canonical are skipped.</summary>
        public IEnumerable<(TokenId Canonical, TokenId Alias, byte Reliability)> TrustedPublicAliasEdges(byte minReliability)
        {
            foreach (var (alias, source) in _aliasSource)
            {
                // Only aliases with a recorded source are considered here, unlike
                // PublicProjection, which also keeps unrecorded ones.
                if (source.PrivacyClass() != SourceClass.Public) continue;
                byte rel = source.Reliability();
                if (rel < minReliability) continue;
                // The alias is reported against whichever entity it resolves to now, after any
                // override.
                if (_byAlias.TryGetValue(alias, out var id) && Get(id) is { } e && e.Canonical != alias)
                    yield return (e.Canonical, alias, rel);
            }
        }

        /// <summary>A copy of this store that keeps every canonical and only those aliases
        /// whose recorded source is public or that have no recorded source. The original is
        /// unmodified.</summary>
        public EntityStore PublicProjection()
        {
            var output = new EntityStore();
            foreach (var entity in _entities)
            {
                var canonicalToken = entity.Canonical;
                // Entities are re-registered in the same order, so ids match the original,
                // provided no canonical repeats.
                var id = output.Register(canonicalToken);
                foreach (var alias in entity.Aliases)
                {
                    if (alias == canonicalToken) continue; // already registered as canonical

                    bool qualified = _aliasSource.TryGetValue(alias, out var source);
                    // An alias with no recorded source is kept. Source records are not copied into
                    // the projection.
                    if (!qualified || source.PrivacyClass() == SourceClass.Public)
                    {
                        output.AddAliasOverride(id, alias);
                    }
                }
            }
            return output;
        }

        public EntityId? Resolve(TokenId token)
        {
            return _byAlias.TryGetValue(token, out var id) ? id : null;
        }

        public Entity? Get(EntityId id)
        {
            if (id.IsNone)
                return null;
            var index = (int)id.Value - 1;
            if (index < 0 || index >= _entities.Count)
                return null;
            return _entities[index];
        }

        public IReadOnlyList<Entity> All => _entities;

        public void Clear()
        {
            _entities.Clear();
            _byCanonical.Clear();
            _byAlias.Clear();
            _aliasSource.Clear();
        }
    }
}
