/*
 * Holds a fixed English corpus of life-science definition sentences and seeds it through
 * CuratedPrimerSeed.Seed, the same call the geometry primer uses, with its own corpus, source and
 * label. The sentences are grouped by inline comments: animal classes, then mammal, bird, fish,
 * reptile, amphibian and insect species, then plants, then other organisms, then organs, then
 * plural and quantified forms. Most follow "A X is a Y ...". The corpus also holds three negative
 * statements of the form "A X is not a mammal", subjects opened by "The" or no article at all, and
 * "All Xs are Ys" and "Every X is" sentences that restate class edges in plural or quantified
 * form.
 */
namespace Brabevex.Engine.Ingest;

/// <summary>Curated animal / plant / cell / organ ontology that ingests through the same path as geometry.</summary>
public static class TaxonomyLifePrimer
{
    /// <summary>
    /// Fixed source identifier, used only as the source argument of Seed and distinct from the
    /// geometry primer's constant.
    /// </summary>
    public const string SourceUrl = "https://curated.example/taxonomy-life-v1";

    /// <summary>
    /// One sentence per stated edge.
    /// </summary>
    public const string Corpus =
        // ── Animal classes ────────────────────────────────────────────────────
        "A mammal is an animal that feeds its young with milk from the mother. " +
        "A bird is an animal with feathers and wings that most kinds can fly. " +
        "A fish is an animal that lives in water and breathes through gills. " +
        "A fish is not a mammal. " +
        "A bird is not a mammal. " +
        "A reptile is not a mammal. " +
        "A reptile is an animal with dry scales that lays eggs on dry land. " +
        "An amphibian is an animal that lives both in water and on moist land. " +
        "An insect is an animal with six legs and a body in three segments. " +
        "An animal is a living organism that moves and eats other living things. " +
        // ── Mammal species ────────────────────────────────────────────────────
        "A dog is a mammal with four legs and a tail that barks at strangers. " +
        "A cat is a mammal with soft fur and sharp claws that hunts small prey. " +
        "A horse is a mammal with a long mane and strong legs used for riding. " +
        "A cow is a mammal that produces milk and grazes in open green pastures. " +
        "A pig is a mammal with a short snout that forages for food in mud. " +
        "A sheep is a mammal with a thick wool coat raised for meat and wool. " +
        "A lion is a mammal with a thick mane that lives and hunts in prides. " +
        "A tiger is a mammal with striped fur that stalks prey in dense forests. " +
        "A whale is a mammal that lives in the ocean and breathes air through lungs. " +
        "A dolphin is a mammal that swims in the ocean and uses echolocation for hunting. " +
        "A bat is a mammal that flies at night and sleeps upside down in caves. " +
        "An elephant is a mammal with a long trunk and large ears in open savannas. " +
        "A mouse is a mammal with a long tail that nests in holes and eats seeds. " +
        "A bear is a mammal with thick fur that forages for food in forests and hills. " +
        // ── Bird species ──────────────────────────────────────────────────────
        "A sparrow is a bird with brown feathers that nests in trees and bushes. " +
        "An eagle is a bird with sharp talons that hunts prey from high above. " +
        "A robin is a bird with a red breast that hops on lawns looking for worms. " +
        "A duck is a bird with webbed feet that swims on ponds and lakes. " +
        "A chicken is a bird with short wings that is raised on farms for eggs. " +
        "An owl is a bird that hunts at night with large eyes and silent flight. " +
        "A penguin is a bird that cannot fly and swims in cold southern oceans. " +
        // ── Fish species ──────────────────────────────────────────────────────
        "A salmon is a fish that swims upstream to spawn in freshwater streams. " +
        "A shark is a fish with sharp teeth that hunts other animals in the ocean. " +
        "A trout is a fish that lives in cold streams and lakes with clear water. " +
        // ── Reptile and amphibian species ─────────────────────────────────────
        "A snake is a reptile with a long slender body that crawls on dry land. " +
        "A lizard is a reptile with four legs and a long tail that basks in sun. " +
        "A turtle is a reptile with a hard shell that swims in ponds and rivers. " +
        "A crocodile is a reptile with a long snout that lurks in warm rivers. " +
        "A frog is an amphibian that lives near water and leaps with strong legs. " +
        "A toad is an amphibian with dry bumpy skin that hops on land near ponds. " +
        "A salamander is an amphibian with a long tail that hides in damp woods. " +
        // ── Insect species ────────────────────────────────────────────────────
        "A bee is an insect that gathers nectar and makes honey in hives. " +
        "An ant is an insect that lives in colonies and carries food back to nests. " +
        "A butterfly is an insect with colorful wings that feeds on flower nectar. " +
        "A beetle is an insect with hard wing covers that lives under bark and soil. " +
        // ── Plant kingdom ─────────────────────────────────────────────────────
        "A tree is a plant with a woody trunk and branches that bear leaves. " +
        "An oak is a plant with a woody trunk and branches that bear leaves in forests. " +
        "An elm is a plant with a woody trunk and branches that bear leaves in parks. " +
        "A pine is a plant with needle leaves and cones on its branches in cold regions. " +
        "A shrub is a plant with woody stems and many branches near the ground. " +
        "A flower is a plant part that produces seeds after pollination in gardens. " +
        "A grass is a plant with narrow leaves and hollow stems in open fields. " +
        "A fern is a plant with feathery leaves and no flowers or seeds at all. " +
        "A moss is a plant with small leaves that grows in damp shady places. " +
        "A cactus is a plant with thick stems that store water in dry deserts. " +
        "A rose is a plant with thorny stems and fragrant blossoms in gardens. " +
        "A plant is a living organism that makes food through photosynthesis in sunlight. " +
        // ── Non-animal non-plant kingdoms ─────────────────────────────────────
        "A fungus is a living organism that absorbs food from decaying organic matter. " +
        "A bacterium is a living organism made of a single microscopic cell without a nucleus. " +
        "A virus is a pathogen that invades living cells and forces them to reproduce it. " +
        // ── Organs and tissues ────────────────────────────────────────────────
        "A heart is an organ that pumps blood through the arteries and veins of the body. " +
        "A lung is an organ that exchanges oxygen and carbon dioxide during each breath. " +
        "A liver is an organ that filters blood and produces bile for digesting fats. " +
        "A kidney is an organ that filters waste products from the blood into urine. " +
        "The brain is an organ that directs thought and voluntary action inside the skull. " +
        "A bone is an organ that gives rigid support and protects internal organs in the body. " +
        "A muscle is an organ that contracts to move bones and joints in the body. " +
        "Blood is an organ that carries oxygen, nutrients, and cells through vessels in the body. " +
        // ── Plural / wildcard variants for axis generalisation ────────────────
        "All mammals are animals that feed their young with milk from glands. " +
        "All birds are animals with feathers covering their bodies for flight. " +
        "Every fish is an animal that lives in water and breathes with gills. " +
        "All insects are animals with six legs and a hard outer body covering.";

    /// <summary>
    /// Forwards the context, this corpus, the source constant, the label "Taxonomy life" and
    /// fetchedAt to CuratedPrimerSeed.Seed, and returns its outcome unchanged. The corpus is one
    /// concatenated constant string, so all of its sections reach the seed as a single text in the
    /// order written: species appear before most of the later plant, organism and organ groups, and
    /// the quantified restatements come last.
    /// </summary>
    public static IngestOutcome Seed(ArticleIngester.ResearchContext ctx, ulong fetchedAt) =>
        CuratedPrimerSeed.Seed(ctx, Corpus, SourceUrl, "Taxonomy life", fetchedAt);
}
