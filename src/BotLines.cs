/*
 * Stores a fixed table of short chat lines, keyed by an event name and a voice tag joined as
 * "event|voice", and hands out one line per request. VoicesOf turns a persona's trait numbers into
 * voice tags by threshold tests. Get takes an event and such a tag list, pools the lines of every
 * matching voice, sometimes uses the event's "base" lines instead, and draws one at random. One
 * static queue of the last 30 returned lines, shared by every bot and event, steers draws away
 * from repeats. Lines come back with placeholders such as {monster} or {hp} still in them, or null
 * when the event has no lines.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RepoBots
{
/// <summary>
/// Offline line bank for bot chatter. Lines are keyed by event and voice tag, and each bot picks
/// from the voices that match its own personality numbers, falling back to the shared "base" lines.
/// </summary>
internal static class BotLines
{
    /// Short lines per event and voice tag.
    private static readonly Dictionary<string, string[]> Bank = new Dictionary<string, string[]>
    {
        // --- SLANG TAG: Gen-Z speak ---

        // Greet
        ["greet|slang"] = new[] { "aight lets get this bread", "we locked in", "ok chat lets cook", "lets get this W", "no dying this time fr", "its giving haunted house", "bet lets go", "we finna be rich", "ight whos carrying", "lock in boys" },

        // Truck talk
        ["trucktalk|slang"] = new[] { "ngl that was kinda fire", "we ate that", "lowkey carried tbh", "that run was mid", "who threw tho", "im so tired chat", "gg ez", "W run" },

        // Banter
        ["banter|slang"] = new[] { "this place is lowkey creepy", "nah this map is cursed", "who designed this place bro", "im lowkey lost", "ngl i hear things", "this is so sus", "its giving horror movie", "bro why is it so dark", "chat is this real", "my ping is cooked" },

        // Bot-to-bot replies
        ["botreply|slang"] = new[] { "fr", "real", "facts", "no cap", "ong", "bro what", "same lol", "deadass", "W", "L", "nah fr" },

        // Spot reaction (bot answering a human telling it where a monster is)
        ["spotreact|slang"] = new[] { "nah im good", "bro where", "aight avoiding that", "ty", "im not going there lol" },

        // Spotting and fleeing
        ["spot|slang"] = new[] { "yo {monster} {where}", "{monster} {where} bro", "bro theres a {monster} {where}", "{monster} {where} watch out fr" },
        ["flee|slang"] = new[] { "BRO ITS CHASING ME", "nah nah nah", "im cooked", "bro help", "its on me its on me", "RUN" },

        // Health and death
        ["hurtsmall|slang"] = new[] { "bruh", "ow bro", "ayo", "thats crazy", "ok ow" },
        ["hurtbad|slang"] = new[] { "im cooked, {hp} hp", "bro im on {hp}", "im lowkey dying, {hp}" },

        // Death and revival
        ["died|slang"] = new[] { "bro i died, heads {where}", "im cooked, head is {where}", "nah thats crazy, heads {where}", "L, heads {where}", "skill issue, heads {where}" },
        ["revived|slang"] = new[] { "we back", "ty fr", "im back baby", "W revive", "ur goated for that" },
        ["personrevived|slang"] = new[] { "{person} is back lets go", "welcome back {person}", "{person} back from the dead fr" },

        // Haul, carry, delivery
        ["haulbrag|slang"] = new[] { "yo this {item} is {money}", "{money} {item} lets go", "W, {item} worth {money}", "we rich, {money} {item}" },
        ["delivered|slang"] = new[] { "{item} in, ez", "W", "another one", "secured the bag" },
        ["needhelp|slang"] = new[] { "yo someone help me with this {item}", "bro this {item} is heavy", "need help fr" },
        ["itembroke|slang"] = new[] { "oop", "my b", "that wasnt me lol", "nah i didnt do that" },
        ["extractdone|slang"] = new[] { "lets gooo", "W", "ez money", "we ate" },
        ["truck|slang"] = new[] { "aight truck time", "lets dip", "everyone to the truck fr", "we out" },

        // Replies to players
        ["slacker|slang"] = new[] { "yo wait up", "dont leave me bro", "WAIT" },
        ["lost|slang"] = new[] { "yall where u at", "bro where did everyone go", "hello" },
        ["hello|slang"] = new[] { "yo", "sup", "wsg", "ayo {person}" },
        ["laugh|slang"] = new[] { "lmaooo", "im crying", "bro", "lol", "dead" },
        ["unknown|slang"] = new[] { "wut", "huh", "bro what", "say that again", "i didnt catch that lol" },

        // Asks and answers
        ["askthanks|slang"] = new[] { "bet", "aight", "ty", "ok cool" },
        ["thanks|slang"] = new[] { "np", "ofc", "dw about it", "u got it" },

        ["ackfollow|slang"] = new[] { "bet", "say less", "on u", "aight lead the way", "im with u" },

        ["ackcome|slang"] = new[] { "omw", "coming", "bet", "aight" },

        ["ackhold|slang"] = new[] { "bet ill chill here", "aight", "im not moving" },

        ["ackrelease|slang"] = new[] { "bet", "aight im out", "back to the grind" },

        ["heardnoise|slang"] = new[] { "yo u hear that", "bro what was that", "nah what was that" },
        ["unhide|slang"] = new[] { "ok i think its gone", "we good", "that was close fr" },

        ["openempty|slang"] = new[] { "nothin", "empty bruh", "L, nothing in here" },
        ["openfound|slang"] = new[] { "yo theres a {item} in here", "W, got a {item}", "found a {item} lets go" },

        ["sorry|slang"] = new[] { "ur good", "dw", "all good bro" },
        ["insult|slang"] = new[] { "ratio", "who asked", "ok buddy", "bro thinks hes him" },

        ["gnomedead|slang"] = new[] { "gnome diff", "get rekt gnome", "bye bye gnome" },

        // --- GREET (what a bot says starting a level) ---
        ["greet|base"] = new[] { "alright lets do this", "ok team lets get this bread", "here we go again", "lets get this money", "ok whos got the map", "another day another dollar", "i call not dying this time", "lets make taxman proud", "ok nobody touch anything weird", "spread out and grab everything", "lets go lets go", "how bad can it be", "alright what are we working with", "everyone ready", "lets not wipe this time" },
        ["greet|hype"] = new[] { "lets gooo", "im so ready", "monsters better run", "lets cook", "im feeling lucky today", "no deaths this run, i believe in us", "first one to die is a loser", "watch me carry this whole run", "i was born for this", "lets speedrun this" },
        ["greet|scared"] = new[] { "i have a bad feeling about this", "can we just go home", "i swear if theres a huntsman im leaving", "please no monsters please no monsters", "why is it so dark", "i already hate this place", "im staying close to someone", "is it too late to quit", "who picked this level", "my hands are shaking and i dont have hands" },
        ["greet|greedy"] = new[] { "smells like money in here", "dibs on anything shiny", "everything expensive is mine", "im not leaving without at least ten grand", "lets get rich", "money money money", "i can hear the loot calling me", "if it sparkles its mine" },
        ["greet|nice"] = new[] { "shout if you need a hand", "ive got your back", "stay safe everyone", "if anyone goes down ill come get you", "lets all make it out this time", "good luck everyone", "ill keep an eye out for you guys" },
        ["greet|grumpy"] = new[] { "lets just get this over with", "dont slow me down", "try not to break everything", "ugh, again", "whatever, lets go", "i want a raise", "if you break something im not covering for you" },
        ["greet|clown"] = new[] { "hello yes i am a robot", "if i die tell my mom i was brave", "i forgot why were here", "is this the bathroom", "beep boop lets loot", "i put my shoes on the wrong feet", "who wants to see me trip in five seconds", "i brought snacks, theyre imaginary" },
        ["greet|clingy"] = new[] { "im sticking with you guys", "dont leave me alone in here", "wait for me", "buddy system okay", "nobody split up please" },
        ["greet|loner"] = new[] { "ill check the far side", "splitting up, try not to die", "im gonna go do my own thing", "see you at extraction", "dont follow me", "i work better alone" },
        ["greet|careful"] = new[] { "slow and steady everyone", "watch your step in here", "dont rush, breaking stuff costs us", "lets be smart about this", "check corners before you walk in" },
        // --- SHOP (what a bot says it wants to buy in the Lobby shop) ---
        ["shop|base"] = new[] { "buy me something nice", "can we get health packs", "im saving up for an upgrade", "dont spend it all on dumb stuff", "what are we getting", "i want an upgrade", "shopping time" },
        ["shop|greedy"] = new[] { "dont spend my money", "we should save it all honestly", "how much do we have left" },
        ["shop|clown"] = new[] { "can we buy a pet", "i want the funny item", "is there a hat section" },
        ["shop|scared"] = new[] { "buy health packs please", "can we get something to fight with" },
        // --- TRUCK TALK (lobby chatter in the truck) ---
        ["trucktalk|base"] = new[] { "how long is this drive", "anyone know where were going", "i hope the next place has less stairs", "this truck needs better seats", "who keeps leaving trash in here", "ok whats the plan when we get there", "lets do better than last time", "wake me up when were there", "is the truck always this bumpy", "i call shotgun next time", "anyone else hungry", "that was a good run honestly", "i hope taxman is happy", "smells like monster in here", "ok stretch break over", "this is the only safe place we got" },
        ["trucktalk|hype"] = new[] { "next level is gonna be easy", "lets gooo, ready for round {n}", "im so ready", "we are on a roll" },
        ["trucktalk|scared"] = new[] { "can we just stay in the truck", "i dont wanna go back out there", "please let the next place be less creepy", "the truck is my safe space" },
        ["trucktalk|greedy"] = new[] { "how much did we make", "next place better have expensive stuff", "i want a bigger cut", "counting my money" },
        ["trucktalk|nice"] = new[] { "good work everyone", "everyone okay", "stick together next time", "proud of this team honestly" },
        ["trucktalk|grumpy"] = new[] { "are we there yet", "this drive takes forever", "why do i do this job", "dont talk to me till we get there" },
        ["trucktalk|clown"] = new[] { "can we stop for snacks", "i named the truck steve", "honk honk", "whos driving this thing, nobody?", "if we crash its not my fault" },
        ["trucktalk|careful"] = new[] { "lets plan this one better", "remember to watch the corners next time", "heal up before we get out" },
        ["trucktalk|clingy"] = new[] { "everyone stay close when we get out", "dont leave me behind next time" },
        ["trucktalk|loner"] = new[] { "ill take the far side when we get there", "dont follow me around next time" },

        // --- SHOP TALK (lobby chatter in the shop) ---
        ["shoptalk|base"] = new[] { "what should we get", "anything good on sale", "we need health packs", "is that upgrade worth it", "dont spend it all at once", "this place is so much nicer than the levels" },
        ["shoptalk|greedy"] = new[] { "dont waste the money", "save it, trust me", "that is way overpriced" },
        ["shoptalk|clown"] = new[] { "can i buy a hat", "i want the weird one", "do they sell snacks" },
        ["shoptalk|scared"] = new[] { "buy something to fight with please", "health packs, lots of them" },
        ["shoptalk|careful"] = new[] { "lets get a cart upgrade maybe", "health first, toys later" },
        // --- BANTER (level chatter) ---
        ["banter|base"] = new[] { "anyone else hear that", "this place gives me the creeps", "who designs these places", "my feet hurt and i dont even have feet", "i wonder whats for dinner", "imagine living here", "how much do you think taxman pays us", "is it me or is it cold", "i think i saw something move", "we should get a raise", "this wallpaper is crazy", "i miss the truck", "nobody touch the weird stuff", "why does everything here smell like old socks", "how many rooms does this place have", "this is a lot of stairs", "who leaves this much stuff lying around", "i love my job, i think", "keep your eyes open" },
        ["banter|hype"] = new[] { "this is easy", "im unstoppable today", "bring on the monsters", "i could do this all day", "we are cooking right now", "best team ever honestly", "nobody can stop us", "im built different" },
        ["banter|scared"] = new[] { "did you hear that", "i dont like this", "is it just me or is it really quiet", "i want my mom", "please tell me that was you", "every noise is a monster to me", "can we leave yet", "i heard breathing", "my heart would be racing if i had one", "something is watching us", "why did the lights flicker", "i am not okay" },
        ["banter|greedy"] = new[] { "can we keep some of this", "i want a cut", "that vase was calling my name", "im calculating my bonus", "more loot more loot", "everything here is worth something if you believe", "i should get paid double" },
        ["banter|nice"] = new[] { "everyone doing okay", "remember to stick together", "you guys are doing great", "need a hand with anything", "lets keep each other safe", "proud of this team honestly" },
        ["banter|grumpy"] = new[] { "this is taking forever", "why am i even here", "can we hurry up", "i hate this job", "next time i pick the level", "nobody listens to me", "wake me up when its over" },
        ["banter|clown"] = new[] { "i just tripped on nothing", "if a monster eats me its your fault", "im pretty sure that painting blinked", "i should have been a toaster", "fun fact, i have no idea what im doing", "i licked a wall earlier, dont ask", "do monsters have feelings", "what if the monsters are just lonely", "i named that chair steve", "bet i can fit in that cabinet" },
        ["banter|clingy"] = new[] { "wheres everyone going", "dont go too far", "hey wait up", "you guys still there", "stay where i can see you" },
        ["banter|loner"] = new[] { "peace and quiet finally", "i like it better on my own", "found a nice quiet hallway", "nobody bother me" },
        ["banter|careful"] = new[] { "careful with the fragile stuff", "lets not break anything else", "watch the corners", "check behind you sometimes" },
        // --- BOT-TO-BOT replies (a bot reacts when another bot chats nearby) ---
        ["botreply|base"] = new[] { "true", "facts", "same", "fr", "lol", "bro what", "i was thinking the same thing", "ok", "real", "yeah" },
        ["botreply|grumpy"] = new[] { "nobody asked", "shut up", "focus", "can you not", "great story" },
        ["botreply|clown"] = new[] { "lmao", "thats what she said", "i agree with whatever that was", "beep boop" },
        ["botreply|nice"] = new[] { "youre doing great", "stay safe out there", "dont worry about it" },
        ["botreply|scared"] = new[] { "please dont say stuff like that", "dont jinx it", "why would you say that" },
        ["botreply|hype"] = new[] { "lets go", "exactly", "thats the spirit" },
        // --- SPOT REACTION (bot answering a human telling it where a monster is) ---
        ["spotreact|base"] = new[] { "where", "thanks for the heads up", "got it", "ok avoiding that", "noted", "ugh" },
        ["spotreact|scared"] = new[] { "im hiding", "why did you tell me that", "nope im going the other way", "oh no" },
        ["spotreact|hype"] = new[] { "let it come", "i can take it" },
        ["spotreact|clown"] = new[] { "tell it i said hi" },
        ["spotreact|grumpy"] = new[] { "great", "perfect, love that" },
        // --- ASK QUESTIONS (a bot asking the human a question) ---
        ["askwhere|base"] = new[] { "{person} where are you", "{person} where you at", "yo {person} where did you go" },
        ["askdoing|base"] = new[] { "{person} what are you doing", "{person} wyd", "what you up to {person}", "{person} you busy" },
        ["askhealth|base"] = new[] { "{person} you good", "{person} how much health you got", "{person} you alive" },
        ["askhealth|nice"] = new[] { "{person} you doing okay" },
        ["askloot|base"] = new[] { "{person} found anything", "{person} anything good your way", "{person} any loot over there" },
        ["askloot|greedy"] = new[] { "{person} show me the money", "{person} anything expensive" },
        ["askmonsters|base"] = new[] { "{person} seen any monsters", "{person} anything scary your way", "{person} is it safe over there" },
        ["askmonsters|scared"] = new[] { "{person} please tell me you havent seen anything" },
        ["askmoney|base"] = new[] { "how much we got {person}", "{person} how close are we" },
        ["askthanks|base"] = new[] { "ok", "cool", "nice", "got it", "bet", "alright", "k" },
        ["askthanks|grumpy"] = new[] { "whatever", "great" },
        ["askthanks|clown"] = new[] { "fascinating", "riveting stuff" },
        // --- CHITCHAT: bot healing a human ---
        ["healoffer|base"] = new[] { "hold still {person}, healing you", "{person} come here ill heal you", "lemme heal you {person}", "{person} youre hurt, ive got you" },
        ["healoffer|nice"] = new[] { "{person} take some of my health", "{person} dont move, im healing you" },
        ["healoffer|grumpy"] = new[] { "ugh fine, ill heal you {person}" },
        ["healoffer|greedy"] = new[] { "this heals gonna cost you {person}" },
        ["healoffer|clown"] = new[] { "{person} the doctor is in" },
        ["healyes|base"] = new[] { "omw to heal you", "coming, hold still", "ok ill heal you", "got you, coming" },
        ["healyes|nice"] = new[] { "of course, coming", "always, hold on" },
        ["healyes|grumpy"] = new[] { "fine, but only a little" },
        ["healyes|greedy"] = new[] { "ok but you owe me" },
        ["healrefuse|base"] = new[] { "im too low myself", "cant, im hurt too", "sorry i need my health" },
        ["healrefuse|grumpy"] = new[] { "get your own health", "not my problem" },
        ["healrefuse|greedy"] = new[] { "what do i get out of it", "nah, i earned this health" },
        ["healrefuse|scared"] = new[] { "no way, i need it to survive" },
        ["healrefuse|clown"] = new[] { "my health is in another castle" },
        ["healdone|base"] = new[] { "there, {hp} health for you", "thats all i can spare", "ok thats {hp}, im tapped out" },
        ["healdone|grumpy"] = new[] { "thats all youre getting", "{hp}, dont waste it" },
        ["healdone|greedy"] = new[] { "{hp} health, put it on my tab" },
        ["healdone|nice"] = new[] { "gave you {hp}, take care of yourself", "thats all i have, stay safe" },
        ["healdone|clown"] = new[] { "side effects may include dying" },
        ["healdonefull|base"] = new[] { "youre all patched up", "full health, go get em", "there you go, good as new" },
        ["healdonefull|clown"] = new[] { "youre welcome, that will be fifty dollars" },
        // --- CHITCHAT: "where the map at?" ---
        ["mapcheck|base"] = new[] { "hold on checking the map", "lemme check the map", "one sec, map", "where am i even", "wait which way" },
        ["mapcheck|clown"] = new[] { "i cant read maps", "is the map upside down" },
        ["mapcheck|careful"] = new[] { "checking the map real quick", "lemme make sure im going the right way" },
        ["mapcheck|scared"] = new[] { "which way is out", "i think im lost" },
        ["mapcheck|grumpy"] = new[] { "who made this map" },
        // --- CHITCHAT: levels and deaths so far ---
        ["greetsave|base"] = new[] { "level {n} lets go", "{n} levels in, here we go again", "ok level {n}, same as always", "{n} levels together and im still here", "another one, thats {n} for me" },
        ["greetsave|hype"] = new[] { "{n} levels and we keep winning", "level {n}, we are unstoppable" },
        ["greetsave|grumpy"] = new[] { "{n} levels of this. great", "level {n}, still not paid enough" },
        ["greetsave|greedy"] = new[] { "{n} levels of cash, lets keep it coming" },
        ["greetsave|scared"] = new[] { "{n} levels and its not getting less scary" },
        ["greetsave|clown"] = new[] { "level {n}, i forgot what we do here", "{n} levels and i still cant find the truck" },
        ["greetclean|base"] = new[] { "{n} levels and i havent died once", "still undefeated after {n} levels", "zero deaths, {n} levels, keep it that way" },
        ["greetclean|hype"] = new[] { "{n} levels no deaths, im built different" },
        ["greetclean|careful"] = new[] { "{n} levels and not a scratch, being careful pays off" },
        ["greetdeaths|base"] = new[] { "died {n} times this save, not today", "{n} deaths so far, lets not make it more", "ok im not dying this time, {n} is enough" },
        ["greetdeaths|clown"] = new[] { "{n} deaths and counting, place your bets", "my record is {n} deaths, gonna beat it" },
        ["greetdeaths|scared"] = new[] { "ive died {n} times, please protect me" },
        ["greetdeaths|grumpy"] = new[] { "{n} deaths. this job sucks" },
        // --- CHITCHAT: checking loot containers ---
        ["openbox|base"] = new[] { "checking this {item}", "lemme look in here", "anything in this {item}", "opening the {item}", "whats in the {item}", "one sec checking the {item}", "{item} check", "lets see whats in here", "ooh a {item}" },
        ["openbox|greedy"] = new[] { "come on give me something good", "{item} = money", "loot check", "please be expensive", "theres gotta be cash in here" },
        ["openbox|scared"] = new[] { "please no monster in here", "if something jumps out im leaving", "opening it slowly", "this {item} better be empty of monsters" },
        ["openbox|clown"] = new[] { "knock knock", "anyone home", "narnia?", "hello is anyone in there", "dibs on whatever is in this {item}" },
        ["openbox|careful"] = new[] { "checking the {item} real quick", "gonna check every {item} on the way" },
        ["openbox|hype"] = new[] { "{item} time", "lets see what we got" },
        ["opentoilet|base"] = new[] { "why am i checking the {item}", "ok im checking the {item}, dont judge", "people hide stuff in toilets right", "this is so gross" },
        ["opentoilet|clown"] = new[] { "time to go fishing", "toilet treasure hunt" },
        ["opentoilet|grumpy"] = new[] { "i cant believe im doing this" },
        ["openfound|base"] = new[] { "{item} had something", "found stuff in the {item}", "theres something in here", "ayy loot in the {item}", "got something", "{item} wasnt empty", "found loot", "nice, something in the {item}" },
        ["openfound|greedy"] = new[] { "money money money", "ka ching", "yesss loot", "mine", "jackpot" },
        ["openfound|hype"] = new[] { "lets gooo loot", "told you there was stuff in there", "easy" },
        ["openfound|clown"] = new[] { "i found treasure", "the {item} provides", "{item} gave me a present" },
        ["openfound|nice"] = new[] { "found some loot in the {item}, ill bring it", "theres stuff in here guys" },
        ["openempty|base"] = new[] { "nothing in this {item}", "empty", "{item} is empty", "nada", "bust", "nothing in here", "just an empty {item}" },
        ["openempty|grumpy"] = new[] { "empty. figures", "waste of time", "who keeps an empty {item}" },
        ["openempty|clown"] = new[] { "just dust", "theres a spider in here. it says hi", "empty, like my bank account" },
        ["openempty|greedy"] = new[] { "who took my loot", "empty?? rip", "nothing, ugh" },
        ["openempty|careful"] = new[] { "{item} is clear", "nothing in that one, next" },
        ["openstuck|base"] = new[] { "this {item} wont open", "its stuck", "cant get the {item} open", "{item} is jammed", "the door wont budge" },
        ["openstuck|grumpy"] = new[] { "stupid {item}", "forget this {item}" },
        ["openstuck|clown"] = new[] { "the {item} is fighting back" },
        ["opensweepdone|base"] = new[] { "checked all of them", "thats all of em", "done checking", "nothing else to open here" },
        // --- CHITCHAT: ackopen / ackopenall / open questions ---
        ["ackopen|base"] = new[] { "ok opening it", "ill check it", "sure lemme look", "checking the {item}", "on it" },
        ["ackopen|greedy"] = new[] { "ooh yes lemme look", "if theres money in there its mine" },
        ["ackopen|grumpy"] = new[] { "do it yourself next time", "fine" },
        ["ackopenall|base"] = new[] { "ill go through them", "ok checking all of em", "ill search em", "on it, checking everything here" },
        ["ackopenall|greedy"] = new[] { "say less", "every single one, got it" },
        ["opennone|base"] = new[] { "theres nothing to open here", "open what", "which one", "i dont see anything to open" },
        ["opendoor|base"] = new[] { "thats just a door", "its a door lol", "nothing behind that but a room" },
        // --- SPOT (a bot reporting a monster) ---
        ["spot|base"] = new[] { "{monster} {where}", "heads up, {monster} {where}", "got a {monster} {where}", "yo theres a {monster} {where}", "{monster} spotted, {where}", "careful, {monster} {where}", "{monster} {where}, watch out" },
        ["spot|hype"] = new[] { "{monster} {where}, i got this", "oh a {monster}, come here buddy", "{monster} {where}, lets dance", "{monster} {where}, not scared" },
        ["spot|scared"] = new[] { "oh no oh no, {monster} {where}", "guys, {monster} {where}, im out", "{monster} {where} run", "nope nope nope, {monster} {where}", "{monster} {where}, why" },
        ["spot|greedy"] = new[] { "{monster} {where}, dont let it touch the loot", "{monster} {where}, its blocking the money" },
        ["spot|nice"] = new[] { "everyone careful, {monster} {where}", "watch out guys, {monster} {where}" },
        ["spot|grumpy"] = new[] { "great, a {monster} {where}", "of course theres a {monster} {where}" },
        ["spot|clown"] = new[] { "{monster} {where}, he looks friendly", "um, {monster} {where}, should i pet it", "{monster} {where}, hi buddy" },
        ["spot|careful"] = new[] { "{monster} {where}, go around it", "{monster} {where}, keep your distance" },
        // --- SPOT (monster-specific wording) ---
        ["spotdontlook|base"] = new[] { "{monster} {where}, dont look at it", "{monster} {where}, eyes down", "dont look at the {monster}, its {where}", "{monster} {where}, look away" },
        ["spotdontlook|scared"] = new[] { "{monster} {where}, dont look dont look dont look" },
        ["spotdontlook|clown"] = new[] { "{monster} {where}, its shy dont look at it" },
        ["spotpeeper|base"] = new[] { "peeper {where}, dont look up", "peeper on the ceiling {where}, eyes on the floor", "peeper {where}, look at your feet" },
        ["spothuntsman|base"] = new[] { "huntsman {where}, be quiet", "huntsman {where}, dont make a sound near it", "huntsman {where}, sneak past" },
        ["spothuntsman|scared"] = new[] { "huntsman {where}, im holding my breath" },
        ["spotharmless|base"] = new[] { "theres a {monster} {where}, leave it alone", "{monster} {where}, dont touch it and its fine", "just a {monster} {where}, dont poke it" },
        ["spotharmless|clown"] = new[] { "{monster} {where}, so cute, im gonna pet it, kidding" },
        ["spotbanger|base"] = new[] { "banger {where}, watch out", "bangers {where}, keep your distance", "banger {where}, dont let it light up" },
        ["spotrobe|base"] = new[] { "robe {where}, dont look at it if it comes for you", "robe {where}", "robe {where}, if its after you dont look back" },
        // --- ACTIVE THREAT ---
        ["flee|base"] = new[] { "{monster}s on me", "its chasing me", "help its after me", "run its right behind me", "im being chased", "go go go" },
        ["flee|hype"] = new[] { "{monster} on me, ill lead it away", "come on then, follow me", "keep it on me, go loot", "catch me if you can" },
        ["flee|scared"] = new[] { "aaaah", "help help help", "why is it always me", "nononono", "its gonna get me", "mommy" },
        ["flee|clown"] = new[] { "im too pretty to die", "{monster} wants my autograph", "this is fine" },
        ["flee|grumpy"] = new[] { "why me", "of course its chasing me" },
        ["flee|nice"] = new[] { "stay away from me, its chasing me", "dont come over here" },
        ["heardnoise|base"] = new[] { "did you hear that", "what was that", "somethings over there", "you hear that", "shh" },
        ["heardnoise|scared"] = new[] { "nope what was that", "i heard something", "guys theres something here" },
        ["heardnoise|clown"] = new[] { "was that your stomach" },
        ["unhide|base"] = new[] { "i think its gone", "ok coast is clear", "that was close", "is it gone", "phew" },
        ["unhide|scared"] = new[] { "i can breathe again", "never doing that again", "i almost died" },
        ["unhide|hype"] = new[] { "easy", "too slow" },
        ["hurtsmall|base"] = new[] { "ow", "ouch", "hey", "that hurt", "ow what the heck", "bro", "okay rude" },
        ["hurtsmall|clown"] = new[] { "my spleen", "i felt that in my soul" },
        ["hurtbad|base"] = new[] { "im hurt bad, {hp} health", "im on {hp} health", "im low, {hp} health", "not gonna last much longer" },
        ["hurtbad|scared"] = new[] { "im dying im dying, {hp} health" },
        ["hurtbad|hype"] = new[] { "{hp} health, still fine, totally fine" },
        ["hurtbad|nice"] = new[] { "im low, {hp} health, be careful everyone" },
        ["hurtbad|clown"] = new[] { "im leaking, {hp} health" },
        ["knocked|base"] = new[] { "whoa", "who pushed me", "im down im down", "ow my everything" },
        ["knocked|clown"] = new[] { "i meant to do that" },
        ["knocked|grumpy"] = new[] { "seriously" },
        ["died|base"] = new[] { "im dead, my heads {where}", "they got me, heads {where}", "down, come get my head, its {where}", "rip me, heads {where}", "welp im dead, {where}" },
        ["died|scared"] = new[] { "i knew this would happen, my heads {where}" },
        ["died|hype"] = new[] { "that was my fault, heads {where}, come get me" },
        ["died|grumpy"] = new[] { "great im dead, heads {where}" },
        ["died|clown"] = new[] { "i have become head, im {where}" },
        ["died|greedy"] = new[] { "i died for the money, worth it, heads {where}" },
        ["died|nice"] = new[] { "dont risk it for me, but my heads {where}" },
        ["revived|base"] = new[] { "im back", "thanks for the save", "back from the dead", "okay that was scary", "i owe you one", "alive again lets go" },
        ["revived|clown"] = new[] { "i saw the light and it was a vending machine" },
        ["revived|grumpy"] = new[] { "took you long enough" },
        ["persondied|base"] = new[] { "no, {person} died", "{person} is down", "we lost {person}", "rip {person}", "{person} nooo" },
        ["persondiedwhere|base"] = new[] { "{person} is down, heads {where}", "{person} died {where}", "we lost {person}, {where}", "{person}s head is {where}, someone grab it" },
        ["persondiedwhere|scared"] = new[] { "{person} just died {where}, oh no" },
        ["persondiedwhere|nice"] = new[] { "{person} is down {where}, ill get the head" },
        ["persondied|nice"] = new[] { "{person} is down, ill get the head if i can" },
        ["persondied|clown"] = new[] { "{person} went to the shadow realm" },
        ["persondied|scared"] = new[] { "{person} died, were all gonna die" },
        ["personrevived|base"] = new[] { "{person}s back", "welcome back {person}", "hey {person}, nice to see you" },
        ["humanhurt|base"] = new[] { "you good {person}", "{person}, you okay", "watch it {person}" },
        ["humanhurt|clown"] = new[] { "that looked like it hurt {person}" },
        // --- HAUL BRAG ---
        ["haulbrag|base"] = new[] { "found a {item} worth {money}", "this {item} is worth {money}", "ooh, {money}", "got a {item}, {money}" },
        ["haulbrag|greedy"] = new[] { "{money}, this ones mine", "jackpot, {item}, {money}", "look at this beauty, {money}", "cha ching, {money}" },
        ["haulbrag|clown"] = new[] { "is this {item} worth {money}, fancy" },
        ["haulbrag|careful"] = new[] { "careful, this {item} is worth {money}" },
        ["needhelp|base"] = new[] { "can someone help me with this {item}", "this {item} is too heavy, need a hand", "need another pair of hands over here", "help me lift this", "this {item} is heavy, anyone" },
        ["needhelp|grumpy"] = new[] { "is anyone gonna help or" },
        ["needhelp|clown"] = new[] { "i am weak, help me with this {item}" },
        ["assist|base"] = new[] { "ive got the other end", "let me help with that", "together now", "i got you" },
        ["assist|clown"] = new[] { "lifting on three, kidding, lifting now" },
        // --- SHOPPING ---
        ["shopbudget|base"] = new[] { "we have {money} to spend", "ok we got {money}", "{money} in the bank, lets be smart", "we can spend like {money}" },
        ["shopbudget|greedy"] = new[] { "we have {money}, dont blow it all", "{money}, lets not waste it" },
        ["shopbudget|clown"] = new[] { "{money}, were rich", "{money} lets go shopping spree" },
        ["shopbroke|base"] = new[] { "we have no money lol", "were broke", "cant afford anything" },
        ["shopgrab|base"] = new[] { "ill get a {item}", "grabbing a {item}, its {money}", "we should get a {item}", "{item} for {money}, worth it", "getting this {item}" },
        ["shopgrab|greedy"] = new[] { "{item} for {money}, fine", "ok one {item}, thats it" },
        ["shopgrab|clown"] = new[] { "ooh a {item}", "im buying the {item} and you cant stop me" },
        ["shopgrab|scared"] = new[] { "{item}, so we dont die", "getting a {item}, we need it" },
        ["shopgrab|careful"] = new[] { "a {item} would help", "{item} is a good buy" },
        ["shopheal|base"] = new[] { "{person} needs health, getting a {item}", "grabbing a {item} for {person}", "{person}s hurt, ill get a {item}" },
        ["shopheal|clown"] = new[] { "{person} you look terrible, getting you a {item}" },
        ["usedupgrade|base"] = new[] { "used my {item}", "{item} used, feeling stronger", "ok {item} done", "upgraded", "that {item} was worth it" },
        ["usedupgrade|slang"] = new[] { "{item} go brrr", "im him now", "W upgrade", "lets gooo upgraded" },
        ["usedupgrade|greedy"] = new[] { "worth every buck", "{item} used, money well spent" },
        ["usedheal|base"] = new[] { "patched up", "used a {item}, feeling better", "healed up", "much better" },
        ["usedheal|slang"] = new[] { "back to full fr", "healed up lets go", "ok im good now" },
        ["usedheal|scared"] = new[] { "phew, needed that", "ok i feel safer now" },
        ["shopin|base"] = new[] { "put a {item} in, {money} left", "{item}s in the buy zone", "added a {item}, still got {money}", "{item} in" },
        ["shopin|greedy"] = new[] { "{item} in, {money} left, careful" },
        ["shopdone|base"] = new[] { "thats all i should spend, rest is yours", "im done, {money} left for you guys", "leaving the rest of the money for you", "ok im done shopping" },
        ["shopdone|greedy"] = new[] { "thats enough spending, {money} left", "saving the rest" },
        ["shopdone|clown"] = new[] { "shopping spree complete", "my work here is done" },
        ["shopbutton|base"] = new[] { "stuffs in the buy zone, hit the button when youre ready", "someone press the buy button when youre done", "dont forget to press the button to buy" },
        ["shopover|base"] = new[] { "were {money} over, someone take something out", "too much in the buy zone, were {money} short", "we cant afford all that, {money} over" },
        ["shopover|greedy"] = new[] { "were {money} over, put stuff back" },
        ["shopputback|base"] = new[] { "putting the {item} back", "ok the {item} goes back", "taking my {item} out" },
        ["shopnomoney|base"] = new[] { "nevermind, cant afford the {item} anymore", "{item} doesnt fit the money now, putting it back" },
        // --- SUPERGNOME ---
        ["gnomego|base"] = new[] { "gnome, im on it", "theres a gnome, getting it", "leave the gnome to me", "gnome, get away from the loot" },
        ["gnomego|hype"] = new[] { "gnome hunting time", "come here little guy" },
        ["gnomego|clown"] = new[] { "time to yeet a gnome", "gnome go bye bye" },
        ["gnomego|greedy"] = new[] { "that gnome better not touch my money" },
        ["gnomedead|base"] = new[] { "got the gnome", "gnome down", "bye gnome", "one less gnome" },
        ["gnomedead|hype"] = new[] { "gnome destroyed lets go", "too easy" },
        ["gnomedead|clown"] = new[] { "rip little guy", "he had it coming" },
        ["gnomedead|grumpy"] = new[] { "stupid gnome" },
        // --- REVIVE-A-HUMAN ---
        ["headhere|base"] = new[] { "got {person}s head, no extraction to put it in yet", "here, {person}s head, put it in an extraction when one opens", "holding onto {person} for now, dropping it here" },
        ["headincart|base"] = new[] { "put {person}s head in the cart", "{person} is in the cart, gotta get it to extraction", "{person}s head is in the cart", "tossed {person} in the cart" },
        ["headintruck|base"] = new[] { "{person}s head is in the truck", "got {person} back to the truck", "{person} is in the truck, theyll be back", "put {person}s head in the truck" },
        ["headleft|base"] = new[] { "couldnt get {person}s head in, left it {where}", "{person}s head is {where}, someone grab it", "dropped {person}s head {where}" },
        ["itemdamaged|base"] = new[] { "oops dented the {item}", "lost {money} on that, my bad", "ow the {item}", "scratched it a bit, sorry", "careful careful", "that cost us {money}" },
        ["itemdamaged|careful"] = new[] { "ugh i bumped the {item}, sorry", "lost a bit on the {item}, ill be more careful" },
        ["itemdamaged|grumpy"] = new[] { "who put that wall there", "stupid {item}" },
        ["itemdamaged|clown"] = new[] { "the {item} has character now", "thats a feature" },
        ["itemdamaged|greedy"] = new[] { "noooo my money", "there goes {money}" },
        ["itembroke|base"] = new[] { "oops", "my bad", "that wasnt me", "oh no the {item}" },
        ["itembroke|clown"] = new[] { "that {item} was like that already", "i dont know what you heard but that was a monster" },
        ["itembroke|careful"] = new[] { "ugh i broke the {item}, sorry" },
        ["itembroke|grumpy"] = new[] { "well that one's gone" },
        ["delivered|base"] = new[] { "{item}s in", "got the {item} in", "another one", "{item} delivered" },
        ["delivered|greedy"] = new[] { "cha ching", "money" },
        ["bringdone|base"] = new[] { "here you go", "special delivery", "there you go", "delivery for you" },
        ["activate|base"] = new[] { "ill turn on extraction", "going to start an extraction", "heading to the extraction button", "starting extraction" },
        ["driver|base"] = new[] { "ill drive the cart", "carts mine, ill fill it up", "i got the cart", "im on cart duty" },
        ["driver|greedy"] = new[] { "my cart, my money" },
        ["cartin|base"] = new[] { "taking the cart in, {money} in it", "carts full enough, heading to extraction", "cart coming through", "moving the cart to extraction" },
        ["extractdone|base"] = new[] { "lets gooo", "nice, that ones done", "extraction done", "ez", "money secured" },
        ["extractdone|greedy"] = new[] { "money in the bank" },
        ["extractdone|scared"] = new[] { "one down, how many more" },
        ["truck|base"] = new[] { "thats everything, back to the truck", "time to go, everyone to the truck", "lets get out of here", "truck time", "everyone get in the truck" },
        ["truck|scared"] = new[] { "finally, get me out of here" },
        ["truck|greedy"] = new[] { "wait theres probably more loot, ugh fine" },
        ["slacker|base"] = new[] { "wait for me", "dont leave without me", "hold the truck", "coming coming coming" },
        ["lost|base"] = new[] { "whered everyone go", "hello, anyone", "{person}, where are you", "guys" },
        ["lost|scared"] = new[] { "guys this isnt funny where are you" },
        ["revivestart|base"] = new[] { "got {person}s head, bringing it back", "hang on {person}, i got you", "{person}, im coming for you" },
        // --- REPLIES (an ack, then the bot does it) ---
        ["ackfollow|base"] = new[] { "right behind you", "lead the way", "following you", "im with you", "on you", "say less" },
        ["ackcome|base"] = new[] { "coming", "on my way", "be right there", "omw" },
        ["ackcomefar|base"] = new[] { "on my way, im a ways off", "coming, give me a minute" },
        ["ackhold|base"] = new[] { "ill wait here", "staying put", "holding here", "not moving" },
        ["ackgo|base"] = new[] { "going", "heading there", "on my way over" },
        ["ackrelease|base"] = new[] { "okay back to work", "going back to looting", "back to it", "alright ill do my own thing" },
        ["ackgrumpy|base"] = new[] { "fine", "if i have to", "ugh okay" },
        ["arrived|base"] = new[] { "here", "im here, whats up", "made it", "reporting for duty" },
        ["cantreach|base"] = new[] { "i cant get there", "no way to get over there", "cant reach that spot", "im stuck, sorry" },
        ["hello|base"] = new[] { "hey", "hi", "yo", "sup", "hello there", "hey {person}" },
        ["hello|clown"] = new[] { "greetings human" },
        ["thanks|base"] = new[] { "np", "no problem", "yeah yeah" },
        ["thanks|nice"] = new[] { "anytime", "happy to help", "thats what im here for" },
        ["thanks|grumpy"] = new[] { "you owe me" },
        ["thanks|greedy"] = new[] { "you can pay me in loot" },
        ["insult|base"] = new[] { "rude", "wow", "ok" },
        ["insult|hype"] = new[] { "say that again i dare you", "you wanna carry this stuff yourself" },
        ["insult|scared"] = new[] { "thats mean", "im trying my best", "okay ouch" },
        ["insult|clown"] = new[] { "i will remember this", "my therapist will hear about this" },
        ["insult|grumpy"] = new[] { "whatever", "like youre any better" },
        ["sorry|base"] = new[] { "its fine", "dont worry about it", "all good" },
        ["laugh|base"] = new[] { "ha", "lol", "hahaha", "lmao" },
        ["unknown|base"] = new[] { "huh", "what", "say that again", "i dont get it", "what does that even mean" },
        ["unknown|clown"] = new[] { "speak robot please" },
    };

    /// Personality voices a bot blends in, from its personality numbers.
    public static List<string> VoicesOf(BotPersona p)
    {
        // Builds a fresh tag list on each call from strict threshold tests, so nothing is cached
        // per persona and a caller may keep or change the list without affecting any other bot.
        // Tags are appended in a fixed order, but Get only concatenates their lines and draws by
        // random index, so the order has no effect on which line comes out. The list is empty when
        // every trait sits in its middle band, for example all traits at 0.5, and Get then draws
        // only from base lines. "slang" is never added here, so slang lines are reached only when
        // a caller puts that tag into the list itself.
        var v = new List<string>();
        // The comparison is strict: Brave exactly 0.68 adds nothing and 0.69 adds hype. Hype and
        // scared come from opposite ends of the same trait, so at most one of the two is ever in
        // the list.
        if (p.Brave > 0.68f) v.Add("hype");
        // A Brave of exactly 0.32 is not below the cutoff, so any Brave from 0.32 to 0.68
        // inclusive yields neither hype nor scared, and such a bot's brave-related chatter comes
        // only from its other voices or the base lines.
        if (p.Brave < 0.32f) v.Add("scared");
        // Greed has only a high cutoff; a low Greed adds no voice of its own, so a bot with Greed
        // 0.1 sounds the same on this trait as one with Greed 0.5.
        if (p.Greed > 0.68f) v.Add("greedy");
        // Helpful above 0.68 adds nice. This does not rule out grumpy, which can still come from a
        // low Chatty: a bot with Helpful 0.9 and Chatty 0.1 gets both nice and grumpy, and Get
        // then pools both voices' lines for the same event.
        if (p.Helpful > 0.68f) v.Add("nice");
        // Grumpy has two independent triggers joined by OR: low Helpful, or Chatty under 0.25 even
        // when helpfulness is average. Example: Helpful 0.5 with Chatty 0.2 adds grumpy; Helpful
        // 0.5 with Chatty 0.3 does not. The tag is added once even when both conditions hold, so a
        // very unhelpful, very quiet bot gets no extra weight toward grumpy lines.
        if (p.Helpful < 0.32f || p.Chatty < 0.25f) v.Add("grumpy");
        // Clown is also an OR: high Chatty, or low Careful. Its Chatty cutoff is 0.72, not the
        // 0.68 used for the Brave, Greed and Helpful voices. Because the careful voice needs
        // Careful above 0.7, clown and careful appear together only when clown comes from Chatty,
        // e.g. Chatty 0.8 with Careful 0.8 gives both.
        if (p.Chatty > 0.72f || p.Careful < 0.3f) v.Add("clown");
        // Social above 0.7 adds clingy and below 0.3 adds loner, so a bot is never both, and a
        // Social from 0.3 to 0.7 inclusive adds neither.
        if (p.Social > 0.7f) v.Add("clingy");
        // The loner cutoff mirrors the clingy one around 0.5, unlike the Brave pair whose band is
        // 0.32 to 0.68.
        if (p.Social < 0.3f) v.Add("loner");
        // Across all checks the list holds at most six tags. Seven would need nice, grumpy, clown
        // and careful at once along with one Brave tag, greedy and one Social tag; nice leaves
        // only Chatty under 0.25 as the trigger for grumpy, careful leaves only Chatty over 0.72
        // as the trigger for clown, and both cannot hold.
        if (p.Careful > 0.7f) v.Add("careful");
        // The caller passes this list straight to Get; an empty list is valid there and simply
        // means only base lines are used.
        return v;
    }

    /// Pick a line for an event: mostly from the voices the bot's personality blends into,
    /// otherwise from the shared pool, avoiding lines used recently.
    public static string Get(string ev, List<string> voices)
    {
        // Collects the lines of every matching voice into one flat list. Duplicates are kept: a
        // tag listed twice in voices would add its lines twice and make them twice as likely, and
        // the same text stored under two voices of one event also appears twice.
        var candidates = new List<string>();
        // voices must not be null, since foreach over null throws. Each voice weighs in by its
        // line count, not by one share per voice: for "spot" with scared (5 lines) and careful (2
        // lines), scared lines fill 5 of 7 slots, so once the voice pool is chosen a scared line
        // comes up about 71% of the time. A voice with no entry for the event, such as loner for
        // "spot", adds nothing.
        foreach (var voice in voices)
            if (Bank.TryGetValue(ev + "|" + voice, out var v)) candidates.AddRange(v);
        // TryGetValue leaves shared null when the event has no base entry, which also covers a
        // misspelled event name. Keys are compared exactly and case-sensitively by the default
        // string comparer, so ev must match the table's lowercase names such as "hurtbad", and the
        // "|" separator is added here, not by the caller.
        Bank.TryGetValue(ev + "|base", out var shared);
        // When both voice and base lines exist, Random.value below 0.65 picks the voice lines, so
        // roughly 65% of draws follow the personality and 35% use shared lines. With voice lines
        // but no base, the null test short-circuits and voice lines are always used without
        // drawing a random number. With no voice lines, the base array is used. It is wrapped in a
        // new List because both results of the conditional need one type, and string[] and
        // List<string> have none in common.
        var pool = candidates.Count > 0 && (shared == null || Random.value < 0.65f) ? candidates
                 : shared != null ? new List<string>(shared) : candidates;
        // An empty pool means the event has neither base lines nor lines for any listed voice,
        // e.g. an unknown event name, and null comes back instead of a string, so every caller
        // must handle null. By contrast Get("spot", an empty list) still returns a line, because
        // "spot" has base lines.
        if (pool.Count == 0) return null;
        // Up to six random draws look for a line not in Recent. Draws 0 to 4 reject recent lines,
        // and draw 5 accepts whatever it gets. Example: a pool of 4 lines with 2 of them recent
        // returns a recent line only when all six draws hit one, (1/2)^6, about 1.6% of calls. A
        // one-line pool returns its line every time, recent or not.
        for (int tries = 0; tries < 6; tries++)
        {
            // Random.Range with int arguments excludes the upper bound, so the index runs from 0
            // to pool.Count - 1 and never goes out of range for a non-empty pool. Random here is
            // UnityEngine.Random, as System is not imported; its state is global, so calls from
            // any other Unity code shift the sequence of picks made here.
            string pick = pool[Random.Range(0, pool.Count)];
            // Recent.Contains compares text, not where a line came from: "fr" sits in both
            // botreply|base and botreply|slang, and "another one" in both delivered|base and
            // delivered|slang, so either copy counts as recent whichever pool produced it. The
            // check is a linear scan over at most 30 strings, cheap enough to repeat six times per
            // call.
            if (!Recent.Contains(pick) || tries == 5)
            {
                // The pick is recorded even when it was already queued, which happens when the
                // last draw is forced, so the same string can fill several slots and the number of
                // distinct remembered lines can fall below 30. The history is shared by every bot
                // and event, so a line one bot just said is also avoided by the others.
                Recent.Enqueue(pick);
                // Caps the history at 30: enqueuing a 31st entry drops the oldest, so a line
                // becomes eligible again once 30 further picks have been returned to any caller.
                // Only one entry is removed per call, which is enough because exactly one is added
                // per call.
                if (Recent.Count > 30) Recent.Dequeue();
                // The returned string is the stored text unchanged, braces included: for
                // "hurtbad|base" it may be "im on {hp} health", and nothing in this method fills
                // in {hp}, {person}, {item}, {money}, {monster}, {where} or {n}.
                return pick;
            }
        }
        return pool[0];
    }
    /// <summary>
    /// Static, so there is one history for as long as the class stays loaded, not one per bot or
    /// per level, and no member of this class clears it. Although declared after Get, it is set by
    /// the static field initializers before Get first reads it, so Get never sees it null.
    /// </summary>
    static readonly Queue<string> Recent = new Queue<string>();
}
}
