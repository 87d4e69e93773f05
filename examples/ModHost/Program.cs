// The mod manager that the ModHost example plays: ModHost <game dir> <mod file>... [--revert]
return await ModHost.Host.RunAsync(args, Console.Out, Console.Error);
