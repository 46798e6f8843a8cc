namespace Torvelia.Engine.Tier1;

/// <summary>
/// A DI registration method discovered in the solution.
/// </summary>
public sealed record RegistrationMethod(string Name, string FilePath, string ServicesParameterName, IReadOnlyList<Registration> Registrations, int InsertAfter, IReadOnlyList<UsingRecord> Usings);

/// <summary>
/// StatementEnd marks where this registration's statement ends in its file.
/// </summary>
public sealed record Registration(string ServiceType, string ImplementationType, string Lifetime, int StatementEnd);

/// <summary>
/// Start and End bound the using directive within its file.
/// </summary>
public sealed record UsingRecord(string Name, int Start, int End);
