using MoonSharp.Interpreter;
