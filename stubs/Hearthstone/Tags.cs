// Stand-in for the Hearthstone client's tag enums (GAME_TAG and the TAG_* value enums),
// written for this project: the tags the plugin and the stand-in read by name. Any other tag
// is reached by its number, as (GAME_TAG)n.
public enum GAME_TAG
{
    TAG_NOT_SET = 0,
    PLAYSTATE = 17,
    STEP = 19,
    TURN = 20,
    CURRENT_PLAYER = 23,
    FIRST_PLAYER = 24,
    HERO_ENTITY = 27,
    PLAYER_ID = 30,
    DAMAGE = 44,
    HEALTH = 45,
    ATK = 47,
    COST = 48,
    ZONE = 49,
    CONTROLLER = 50,
    ENTITY_ID = 53,
    ZONE_POSITION = 263,
    NEXT_STEP = 198,
    CARDTYPE = 202,
    ARMOR = 292,
    MULLIGAN_STATE = 305,
    HERO_POWER = 380,
    QUEST_PROGRESS_TOTAL = 1089,
    NEXT_OPPONENT_PLAYER_ID = 1034,
    PLAYER_TECH_LEVEL = 1037,
    PLAYER_LEADERBOARD_PLACE = 1373,
}

public enum TAG_CARDTYPE
{
    INVALID = 0,
    GAME = 1,
    PLAYER = 2,
    HERO = 3,
    MINION = 4,
    SPELL = 5,
    ENCHANTMENT = 6,
    WEAPON = 7,
    ITEM = 8,
    TOKEN = 9,
    HERO_POWER = 10,
    BATTLEGROUND_HERO_BUDDY = 44,
    BATTLEGROUND_QUEST_REWARD = 40,
    BATTLEGROUND_SPELL = 42,
    BATTLEGROUND_ANOMALY = 43,
    BATTLEGROUND_TRINKET = 45,
}

public enum TAG_STEP
{
    INVALID = 0,
    BEGIN_FIRST = 1,
    BEGIN_SHUFFLE = 2,
    BEGIN_DRAW = 3,
    BEGIN_MULLIGAN = 4,
    MAIN_BEGIN = 5,
    MAIN_READY = 6,
    MAIN_RESOURCE = 7,
    MAIN_DRAW = 8,
    MAIN_START = 9,
    MAIN_ACTION = 10,
    MAIN_COMBAT = 11,
    MAIN_END = 12,
    MAIN_NEXT = 13,
    FINAL_WRAPUP = 14,
    FINAL_GAMEOVER = 15,
    MAIN_CLEANUP = 16,
    MAIN_START_TRIGGERS = 17,
}

public enum TAG_ZONE
{
    INVALID = 0,
    PLAY = 1,
    DECK = 2,
    HAND = 3,
    GRAVEYARD = 4,
    REMOVEDFROMGAME = 5,
    SETASIDE = 6,
    SECRET = 7,
}

public enum TAG_PREMIUM
{
    NORMAL = 0,
    GOLDEN = 1,
    DIAMOND = 2,
    SIGNATURE = 3,
}
