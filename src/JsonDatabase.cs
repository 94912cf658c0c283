/*
 * Base for databases that hold only JSON content. Awake builds a private core and loads every
 * entry under RootPath, and Get and All read from that core. The nested adapter sends the core's
 * root path, per-entry hook and path filter back to the owning subclass's overrides. Subclasses
 * can therefore customise loading without deriving from the core.
 */
using System.Collections;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// A generic database that loads and stores JSON-based content (like Movements)
/// </summary>
public abstract class JsonDatabase<TJson> where TJson : BaseJson
{
    protected abstract string RootPath { get; }
    protected BaseDatabaseCore<TJson> Core { get; private set; }

    /// <summary>
    /// Get and All dereference Core, so they throw until Awake has set it.
    /// </summary>
    protected virtual void Awake()
    {
        Core = new JsonDatabaseCoreImpl(this);
        Core.LoadAll();
    }

    public TJson Get(string id) => Core.Get(id);
    public IEnumerable<TJson> All => Core.All;

    protected virtual void OnEntryLoaded(string path, string id, TJson json) { }
    
    protected virtual bool IsValidEntry(string path) => true;
    
    // Concrete adapter
    private class JsonDatabaseCoreImpl : BaseDatabaseCore<TJson>
    {
        private readonly JsonDatabase<TJson> owner;

        public JsonDatabaseCoreImpl(JsonDatabase<TJson> owner)
        {
            this.owner = owner;
        }

        protected override string RootPath => owner.RootPath;

        protected override void OnEntryLoaded(string path, string id, TJson json)
        {
            owner.OnEntryLoaded(path, id, json);
        }
        
        protected override bool IsValidEntry(string path)
        {
            return owner.IsValidEntry(path);
        }
    }
}
