// Stand-in for NDesk.Options, which no package registry here serves. Mono.Options, its served
// successor, has the same members (Add, Parse, WriteOptionDescriptions), so this adds nothing.
namespace NDesk.Options
{
    public class OptionSet : Mono.Options.OptionSet
    {
    }
}
