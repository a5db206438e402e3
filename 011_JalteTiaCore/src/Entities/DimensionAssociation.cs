namespace JalteTia.Core.Entities;

/// <summary>
/// Lie un sommet à une entité de géométrie. La valeur du sommet est alors calculée à partir de cette
/// entité chaque fois que le dessin est construit. Les entités restant les mêmes objets au fil des
/// commandes, la cote suit le déplacement ou la modification de sa cible sans commande supplémentaire.
/// L'enregistrement persiste aussi le point cliqué (<see cref="Parameter"/>) et le type d'accroche,
/// afin qu'un dessin rouvert retrouve l'emplacement de la cote et non seulement sa cible.
/// </summary>
public sealed record DimensionAssociation(int PointIndex, Entity Target,
    DimensionSnap Snap, double Parameter = 0);
