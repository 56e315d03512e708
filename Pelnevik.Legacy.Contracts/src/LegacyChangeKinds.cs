/*
 * Defines the string tags for legacy change kinds and read-only lists that sort most of them into
 * groups: journey, settings, claims, build, publishing, files and general edits. The string value
 * is the tag, not the constant's name, and several names differ from their values. The seven lists
 * share no tag, and seven tags belong to none of them.
 */
using System.Collections.Generic;

namespace Pelnevik.Legacy.Contracts;

public static class LegacyChangeKinds
{
    /// <summary>
    /// Record is in none of the group lists below, so code that works from those lists never sees
    /// it.
    /// </summary>
    public const string Record = "record";
    public const string Expedition = "expedition";
    public const string Arrange = "arrange";
    public const string Unarrange = "unarrange";
    public const string Gather = "gather";
    public const string Temperature = "temperature";
    public const string ThreadPerson = "thread-person";
    public const string ThreadPlace = "thread-place";
    public const string Ask = "ask";
    public const string Rest = "rest";
    /// <summary>
    /// The constant name and its value differ here: ThreadWorlds holds "worlds", with no "thread-"
    /// prefix, unlike ThreadPerson and ThreadPlace.
    /// </summary>
    public const string ThreadWorlds = "worlds";
    public const string Person = "person";
    public const string Place = "place";
    public const string GatherAbout = "gather-about";
    public const string GatherAt = "gather-at";
    public const string Lineage = "lineage";
    public const string Tie = "tie";
    public const string HolderThread = "holder-thread";
    public const string Position = "position";
    public const string Thread = "thread";
    public const string Connect = "connect";
    public const string Pull = "pull";
    public const string HorizonRest = "horizon-rest";
    public const string Wake = "wake";
    public const string Unfinished = "unfinished";
    public const string HorizonAdd = "horizon-add";
    public const string Explore = "explore";
    public const string LetGo = "let-go";
    public const string FutureLetter = "future-letter";
    public const string Remember = "remember";
    public const string Question = "question";
    public const string Answer = "answer";
    public const string Reopen = "reopen";
    public const string Theme = "theme";
    public const string LegacyLetter = "legacy-letter";
    public const string Begin = "begin";
    public const string Lesson = "lesson";
    public const string LessonDecide = "lesson-decide";
    public const string LessonEvolve = "lesson-evolve";
    public const string LessonPass = "lesson-pass";
    /// <summary>
    /// LessonSeen holds "lesson-visibility", so a search for "lesson-seen" will not find this tag.
    /// </summary>
    public const string LessonSeen = "lesson-visibility";
    public const string StoryStep = "story-step";
    public const string StoryStepMove = "story-step-move";
    public const string StoryStepRemove = "story-step-remove";
    public const string Reflect = "reflect";
    public const string ThreadConnect = "thread-connect";
    public const string ThreadInherited = "thread-inherited";
    public const string ThreadPassed = "thread-passed";
    public const string CrossingKeep = "crossing-keep";
    public const string CrossingTie = "crossing-tie";
    public const string Identity = "identity";
    public const string Preferences = "preferences";
    public const string EverythingPrivate = "everything-private";
    public const string PublicPelnevik = "public-pelnevik";
    public const string CircleInvite = "circle-invite";
    public const string CircleChange = "circle-change";
    public const string CircleRemove = "circle-remove";
    public const string UploadDecide = "upload-decide";
    public const string Light = "light";
    public const string Follow = "follow";
    public const string Found = "found";
    public const string LightJourney = "light-journey";
    public const string Watch = "watch";
    public const string Suggest = "suggest";
    public const string Chart = "chart";
    public const string Direct = "direct";
    public const string AnswerOffer = "answer-offer";
    public const string Decide = "decide";
    public const string Invite = "invite";
    public const string TakeBack = "take-back";
    public const string End = "end";
    public const string StepDown = "step-down";
    public const string Relate = "relate";
    public const string Unrelate = "unrelate";
    public const string Offer = "offer";
    public const string AnswerAsked = "answer-asked";
    public const string SuggestEvidence = "suggest-evidence";
    public const string WithdrawThread = "withdraw-thread";
    public const string TakeBackSuggestion = "take-back-suggestion";
    /// <summary>
    /// Yes and No hold "accept" and "decline", not their own names. These two and AtOnce are in
    /// none of the group lists.
    /// </summary>
    public const string Yes = "accept";
    public const string No = "decline";
    public const string AtOnce = "at-once";
    public const string Claim = "claim";
    public const string Cite = "cite";
    public const string Support = "support";
    public const string DecideClaim = "decide-claim";
    public const string DecideCitation = "decide-citation";
    public const string Retype = "retype";
    public const string TakeBackClaim = "take-back-claim";
    public const string TakeBackCitation = "take-back-citation";
    /// <summary>
    /// PlaceOnExplore is in no group list, while Explore is in Edits.
    /// </summary>
    public const string PlaceOnExplore = "place-on-explore";
    public const string Review = "review";
    public const string Summary = "summary";
    public const string Contributions = "contributions";
    public const string Publish = "publish";
    /// <summary>
    /// Publication is in no group list, while the close-looking Publish is in OfPublishing.
    /// </summary>
    public const string Publication = "publication";
    /// <summary>
    /// LookAgain is in no group list, unlike Contribute on the next line, which is in Edits.
    /// </summary>
    public const string LookAgain = "look-again";
    public const string Contribute = "contribute";
    public const string LinkFile = "link-file";
    public const string FileSource = "file-source";
    public const string FilePreserved = "file-preserved";
    public const string PreserveAgain = "preserve-again";
    public const string Restore = "restore";
    public const string RestoreCheck = "restore-check";
    public const string FileRelink = "file-relink";
    public const string NoticeSeen = "notice-seen";

    /// <summary>
    /// Holds the three journey tags. Like every list here, it is read-only through its interface
    /// type, and each entry is a reference to a constant above, so changing a constant's value
    /// changes the list as well.
    /// </summary>
    public static readonly IReadOnlyList<string> OfTheJourney =
        [Expedition, Arrange, Unarrange];

    /// <summary>
    /// Holds the eight settings tags, in the same order as their declarations.
    /// </summary>
    public static readonly IReadOnlyList<string> OfTheSettings =
    [
        Identity, Preferences, EverythingPrivate, PublicPelnevik,
        CircleInvite, CircleChange, CircleRemove, UploadDecide,
    ];

    /// <summary>
    /// Holds the eight claim and citation tags. Contribute and Contributions, despite their names,
    /// are not in this list.
    /// </summary>
    public static readonly IReadOnlyList<string> OfTheClaims =
    [
        Claim, Cite, Support, DecideClaim, DecideCitation,
        Retype, TakeBackClaim, TakeBackCitation,
    ];

    /// <summary>
    /// Holds fourteen tags. The order is not the order of declaration: TakeBackSuggestion comes
    /// before WithdrawThread here, so code that relies on a list index must follow this order.
    /// </summary>
    public static readonly IReadOnlyList<string> OfTheBuild =
    [
        Direct, AnswerOffer, Decide, Invite, TakeBack, End, StepDown, Relate,
        Unrelate, Offer, AnswerAsked, SuggestEvidence, TakeBackSuggestion,
        WithdrawThread,
    ];

    /// <summary>
    /// Holds four publishing tags, not Publication or LookAgain.
    /// </summary>
    public static readonly IReadOnlyList<string> OfPublishing =
        [Review, Summary, Contributions, Publish];

    /// <summary>
    /// Holds the eight file tags, in the same order as their declarations.
    /// </summary>
    public static readonly IReadOnlyList<string> OfTheFiles =
    [
        LinkFile, FileSource, FilePreserved, PreserveAgain,
        Restore, RestoreCheck, FileRelink, NoticeSeen,
    ];

    /// <summary>
    /// The largest group, with fifty-four tags. It shares none with the other six lists, so a tag
    /// added to this list should not also go into another group unless overlap is meant.
    /// </summary>
    public static readonly IReadOnlyList<string> Edits =
    [
        Gather, Temperature, ThreadPerson, ThreadPlace, Ask, Rest, ThreadWorlds,
        Person, Place, GatherAbout, GatherAt, Lineage, Tie, HolderThread, Position,
        Thread, Connect, Pull, HorizonRest, Wake, Unfinished, HorizonAdd, Explore,
        LetGo, FutureLetter, Remember, Question, Answer, Reopen, Theme, LegacyLetter,
        Begin, Lesson, LessonDecide, LessonEvolve, LessonPass, LessonSeen, StoryStep,
        StoryStepMove, StoryStepRemove, Reflect, ThreadConnect, ThreadInherited,
        ThreadPassed, CrossingKeep, CrossingTie, Light, Follow, Found, LightJourney,
        Watch, Suggest, Chart, Contribute,
    ];
}
