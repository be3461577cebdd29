// WinForms under Mono and the static settings store of QSAvailabilityHelper both need the tests
// to run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
