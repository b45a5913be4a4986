/*
 * Holds one player's mutable state: progress counters, equipped cosmetics, owned items per
 * category, stats, achievements and quests, with defaults where each equipped item starts out
 * owned.
 */
using System.Collections.Generic;
namespace PortailBureau {
  class Profile {
    public int Xp; public int Streak; public int Coins=60; public int Level=1;
    public string Hat="none", Sword="carton", PortalSet="classic";
    public string Day="", LastDaily="";
    public Dictionary<string,List<string>> Owned=new Dictionary<string,List<string>>();
    public Dictionary<string,int> Stats=new Dictionary<string,int>();
    public HashSet<string> Ach=new HashSet<string>();
    public List<Quest> Quests=new List<Quest>();
    public Dictionary<string,int> QBase=new Dictionary<string,int>();
    /// <summary>
    /// Seeds the four ownership keys so the default Hat, Sword and PortalSet values appear in their
    /// lists, and indexing "item" won't throw.
    /// </summary>
    public Profile(){Owned["hat"]=new List<string>{"none"};Owned["sword"]=new List<string>{"carton"};Owned["portal"]=new List<string>{"classic"};Owned["item"]=new List<string>();}
  }
}
