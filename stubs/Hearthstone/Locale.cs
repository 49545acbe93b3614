// Stand-in for the Hearthstone client's Locale enum, written for this project: the client's
// languages, named as the client names them (the names are what LocaleSwitch and Locales read).
public enum Locale
{
    enUS,
    enGB,
    frFR,
    deDE,
    koKR,
    esES,
    esMX,
    ruRU,
    zhTW,
    zhCN,
    itIT,
    ptBR,
    plPL,
    jaJP,
    thTH,
}
