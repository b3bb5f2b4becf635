namespace ZenriVel.DotNetShared;

/// <summary>
/// The errors and warnings of an operation; it succeeded when it has no error.
/// </summary>
public class RALLEREXResultBase(IEnumerable<string> errors, IEnumerable<string> warnings)
{
    private readonly List<string> errors = [.. errors];
    private readonly List<string> warnings = [.. warnings];

    public bool Success => errors.Count == 0;
    public IReadOnlyList<string> Errors => errors;
    public IReadOnlyList<string> Warnings => warnings;
    public string AllErrors => string.Join(" / ", errors);

    public void AddError(string error) => errors.Add(error);

    public void AddWarning(string warning) => warnings.Add(warning);
}

public class RALLEREXResult() : RALLEREXResultBase([], []);
