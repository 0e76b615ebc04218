// The start: the host's part reads lines from standard input until "quit" (see README).
Host host;
try
{
    host = new Host(args.Length > 0 ? args[0] : Host.DefaultModFolder);
}
catch (Exception ex)
{
    Console.WriteLine($"error: the mod did not load: {ex}");
    return 1;
}

string? line;
while ((line = Console.ReadLine()) is not null)
{
    try
    {
        if (!host.Execute(line))
            break;
    }
    catch (Exception ex)
    {
        Console.WriteLine($"error: {ex.Message}");
    }
}
return 0;
