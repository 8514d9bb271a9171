/*
 * The ransom offer itself: SendRansomLetter puts a choice letter on the letter stack that names
 * the captive, the kidnapping faction and the price. Paying runs ExecuteRansomPayment, which
 * checks the silver and brings the pawn home, and removes the letter once the pawn is no longer
 * held; a refused payment keeps the offer open. Paying for a captive who is no longer held takes
 * no silver and closes the letter. Refusing closes the letter. The letter saves the
 * captive by reference and the price, and finds the record through KidnappedWorldComponent.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace Blackout
{
    public static partial class RansomSystem
    {
        private static void SendRansomLetter(KidnappedPawnData data, int price)
        {
            var letter = (ChoiceLetter_RansomOffer)LetterMaker.MakeLetter(
                "LetterLabelRansomOffer".Translate(),
                "LetterRansomOffer".Translate(data.pawn.Named("PAWN"), data.kidnappingFaction.Named("FACTION"), price.Named("PRICE")),
                SF_LetterDefOf.SF_RansomOffer);
            letter.pawn = data.pawn;
            letter.price = price;
            Find.LetterStack.ReceiveLetter(letter);
        }

        public class ChoiceLetter_RansomOffer : ChoiceLetter
        {
            public Pawn pawn;
            public int price;

            public override void ExposeData()
            {
                base.ExposeData();
                Scribe_References.Look(ref pawn, "pawn");
                Scribe_Values.Look(ref price, "price");
            }

            public override IEnumerable<DiaOption> Choices
            {
                get
                {
                    yield return new DiaOption("RansomPay".Translate(price))
                    {
                        action = () =>
                        {
                            KidnappedPawnData data = KidnappedWorldComponent.Instance?.GetKidnappedData(pawn);
                            if (data != null)
                                ExecuteRansomPayment(data, price);
                            if (KidnappedWorldComponent.Instance?.GetKidnappedData(pawn) == null)
                                Find.LetterStack.RemoveLetter(this);
                        },
                        resolveTree = true
                    };
                    yield return new DiaOption("RansomRefuse".Translate())
                    {
                        action = () => Find.LetterStack.RemoveLetter(this),
                        resolveTree = true
                    };
                }
            }
        }
    }
}
