namespace Bridge.Kit.Packages;

// An app's install or uninstall script: the arguments after the verb in, the exit code out.
public delegate int Script(string[] args);
