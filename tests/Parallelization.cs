// Mono's Windows Forms is not safe to start from several test threads at once (the first forms
// race in WindowsFormsSynchronizationContext's type initializer, and async continuations land on
// another test's thread), and tests point process-wide variables (XDG_CONFIG_HOME, ProgramData)
// at folders of their own: so the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
