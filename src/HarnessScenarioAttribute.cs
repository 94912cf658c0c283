using System;

/// <summary>
/// Marks a static scenario method (HarnessContext -> IEnumerator) with its name and what it checks,
/// for scenarios that register themselves instead of standing in HarnessScenarios.All's list.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
public sealed class HarnessScenarioAttribute : Attribute
{
    public string Name { get; }
    public string Description { get; }

    public HarnessScenarioAttribute(string name, string description)
    {
        Name = name;
        Description = description;
    }
}
