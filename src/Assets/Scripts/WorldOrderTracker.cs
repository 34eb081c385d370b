/*
 * Counts purchases in a single instance: a second copy destroys its own GameObject. Each
 * RegisterPurchase raises the total, then passes the new count to subscribers.
 */
using System;
using UnityEngine;

public class WorldOrderTracker : MonoBehaviour
{
    public static WorldOrderTracker Instance { get; private set; }
    public int TotalWorldOrders { get; private set; }
    public event Action<int> OnWorldOrderAdded;

    private void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
    }

    public void RegisterPurchase()
    {
        TotalWorldOrders++;
        OnWorldOrderAdded?.Invoke(TotalWorldOrders);
    }
}
