// Test data: prints each argument on a line and exits with their count.
foreach (var arg in args)
    System.Console.WriteLine(arg);
return args.Length;
