// Stand-in for the game's AllItemsList: every item asset of the game.
using System.Collections.Generic;
using UnityEngine;

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new();
}
