// Globals the plugin's JavaScript engine gives each script (names only; arguments are not described).
type F = (...a: any[]) => any;
declare const console: { log: F; info: F; warn: F; error: F; debug: F };
declare const global: { get: F; set: F; exists: F; remove: F };
declare const vars: { get: F; set: F; exists: F; remove: F };
declare const $vars: { [name: string]: any };
declare const osc: { Connect: F; DisConnect: F; Send: F };
declare const path: { expand: F };
declare const sysex: { hex: F; match: F; midHex: F; part: F; text: F };
declare const time: { bpm: F; get: F; text: F };
declare const Device: { [name: string]: any };
declare const ui: { [name: string]: F };
declare const timer: { run: F; pause: F; reset: F; restart: F; value: F };
declare const midi: { [name: string]: F };
declare const list: { current: F; focus: F; hide: F; options: F; selectedIndex: F; selectedName: F; set: F; show: F };
declare const io: { key: F; launch: F; run: F; loadFile: F; saveFile: F; saveToClipboard: F; requestInput: F };
declare const func: { abs: F; bitget: F; datetime: F; eval: F; filesafe: F; loadfile: F; replace: F; round: F; str: F; today: F };
declare const layout: { load: F; [name: string]: any };
