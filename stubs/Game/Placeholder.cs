namespace DiceKingdoms { }
