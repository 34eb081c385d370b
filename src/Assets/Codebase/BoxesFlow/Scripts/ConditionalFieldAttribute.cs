using System;
using UnityEngine;

/// <summary>
/// Поле отображается в инспекторе только если соответствующий bool-флаг true.
/// </summary>
[AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
public class ConditionalFieldAttribute : PropertyAttribute
{
    public string ConditionFieldName { get; }

    public ConditionalFieldAttribute(string conditionFieldName)
    {
        ConditionFieldName = conditionFieldName;
    }
}
