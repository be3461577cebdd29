// STAND-IN, NOT THE REAL LIBRARY.
//
// This assembly takes the place of NetOffice and of the Office programs behind it, which are not on
// these machines. It holds only the NetOffice types and members the add-in (GarnoRix.Addin) and its task-pane
// control (GarnoRix.Addin.Control) call, written from those callers, and an in-memory Office that does the host's work:
//
//   NetOffice.Host.*   the host: Word documents as text with ranges that follow edits, sentences,
//                      paragraphs, Find, hyperlinks, comments, selection and window events; Outlook
//                      explorers, inspectors and mail items edited through Word documents; PowerPoint
//                      presentations, slides, shapes and text; the custom-task-pane factory, command
//                      bars and the ribbon. A program playing Office (examples/OfficeHost, tests)
//                      drives it: open, select, activate, close.
//   NetOffice.*Api     the wrappers the add-in sees. As NetOffice does over IDispatch, a wrapper
//                      forwards each member by name to the host object it wraps, so a wrapper of one
//                      kind over another object works the way late binding does. Events belong to the
//                      host object; ==, != and Equals compare the host object.
namespace NetOffice
{
}
