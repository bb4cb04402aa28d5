/*
 * Lists three categories of target: player, enemy and item.
 */
using UnityEngine;

namespace FlorenceSuit
{
    public enum AttentionKind
    {
        Player,
        Enemy,
        Item
    }
}
