/*
 * Holds one key and one value as public fields of a Serializable class, set either from both parts
 * or from a KeyValuePair.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[Serializable]
public class InspectableKeyAndValue<TKey, TValue>
{
  public TKey Key;
  public TValue Value;
  public InspectableKeyAndValue(TKey key, TValue value)
  {
    Key = key;
    Value = value;
  }
  public InspectableKeyAndValue(KeyValuePair<TKey, TValue> pair)
  {
    Key = pair.Key;
    Value = pair.Value;
  }
}
